/*
 * Empty interfaces naming the Cryptoki object, key and info kinds; none declares a member, so a
 * reference typed as one of them allows only type tests and casts, not calls.
 */
namespace Jaldelio.NCryptoki
{
    public interface ICryptoki { }

    public interface ICryptokiInfo { }

    public interface ICryptokiObject { }

    public interface ICryptokiObjects { }

    public interface IAttributeSet { }

    public interface ICertificate { }

    public interface IData { }

    public interface IClock { }

    public interface IHardwareFeature { }

    public interface IDomainParameters { }

    public interface IKey { }

    public interface IDHPrivateKey { }

    public interface IDHPublicKey { }

    public interface IDSAPrivateKey { }

    public interface IDSAPublicKey { }

    public interface IECPrivateKey { }

    public interface IECPublicKey { }
}
