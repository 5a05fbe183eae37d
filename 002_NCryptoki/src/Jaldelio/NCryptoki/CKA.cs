/*
 * Maps PKCS#11 attribute names to their numeric CKA codes so callers can build templates and read
 * attributes by name, as Storage does with LABEL, MODULUS, PUBLIC_EXPONENT and MODULUS_BITS. The
 * class holds only constants and, being static, cannot be instantiated. Each value is fixed by the
 * standard, so changing one breaks every template sent to the module and every attribute lookup
 * made with it.
 */
namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Attribute types as defined in PKCS#11 v2.20.
    /// </summary>
    public static class CKA
    {
        /// <summary>
        /// Zero is a real code here, not an unset value: a template entry of type CLASS asks for
        /// the object class, so 0 cannot stand for "no attribute".
        /// </summary>
        public const int CLASS = 0x00000000;
        public const int TOKEN = 0x00000001;
        public const int PRIVATE = 0x00000002;
        /// <summary>
        /// ObjectAttribute holds this attribute's value as a string, and Storage.Label casts it to
        /// string.
        /// </summary>
        public const int LABEL = 0x00000003;
        public const int APPLICATION = 0x00000010;
        public const int VALUE = 0x00000011;
        public const int OBJECT_ID = 0x00000012;
        public const int CERTIFICATE_TYPE = 0x00000080;
        public const int ISSUER = 0x00000081;
        public const int SERIAL_NUMBER = 0x00000082;
        public const int AC_ISSUER = 0x00000083;
        public const int OWNER = 0x00000084;
        public const int ATTR_TYPES = 0x00000085;
        public const int TRUSTED = 0x00000086;
        public const int CERTIFICATE_CATEGORY = 0x00000087;
        public const int JAVA_MIDP_SECURITY_DOMAIN = 0x00000088;
        public const int URL = 0x00000089;
        public const int HASH_OF_SUBJECT_PUBLIC_KEY = 0x0000008A;
        public const int HASH_OF_ISSUER_PUBLIC_KEY = 0x0000008B;
        public const int CHECK_VALUE = 0x00000090;
        public const int KEY_TYPE = 0x00000100;
        public const int SUBJECT = 0x00000101;
        public const int ID = 0x00000102;
        public const int SENSITIVE = 0x00000103;
        public const int ENCRYPT = 0x00000104;
        public const int DECRYPT = 0x00000105;
        public const int WRAP = 0x00000106;
        public const int UNWRAP = 0x00000107;
        public const int SIGN = 0x00000108;
        public const int SIGN_RECOVER = 0x00000109;
        public const int VERIFY = 0x0000010A;
        public const int VERIFY_RECOVER = 0x0000010B;
        public const int DERIVE = 0x0000010C;
        /// <summary>
        /// START_DATE and END_DATE are likewise carried as strings by ObjectAttribute, not as date
        /// types.
        /// </summary>
        public const int START_DATE = 0x00000110;
        public const int END_DATE = 0x00000111;
        /// <summary>
        /// RSAPrivateKey and RSAPublicKey read MODULUS and PUBLIC_EXPONENT as byte[], while
        /// MODULUS_BITS is read as an int.
        /// </summary>
        public const int MODULUS = 0x00000120;
        public const int MODULUS_BITS = 0x00000121;
        public const int PUBLIC_EXPONENT = 0x00000122;
        public const int PRIVATE_EXPONENT = 0x00000123;
        public const int PRIME_1 = 0x00000124;
        public const int PRIME_2 = 0x00000125;
        public const int EXPONENT_1 = 0x00000126;
        public const int EXPONENT_2 = 0x00000127;
        public const int COEFFICIENT = 0x00000128;
        public const int PRIME = 0x00000130;
        public const int SUBPRIME = 0x00000131;
        public const int BASE = 0x00000132;
        public const int PRIME_BITS = 0x00000133;
        public const int SUBPRIME_BITS = 0x00000134;
        public const int VALUE_BITS = 0x00000160;
        public const int VALUE_LEN = 0x00000161;
        public const int EXTRACTABLE = 0x00000162;
        public const int LOCAL = 0x00000163;
        public const int NEVER_EXTRACTABLE = 0x00000164;
        public const int ALWAYS_SENSITIVE = 0x00000165;
        public const int KEY_GEN_MECHANISM = 0x00000166;
        public const int MODIFIABLE = 0x00000170;
        public const int EC_PARAMS = 0x00000180;
        public const int EC_POINT = 0x00000181;
        public const int SECONDARY_AUTH = 0x00000200;
        public const int AUTH_PIN_FLAGS = 0x00000201;
        public const int ALWAYS_AUTHENTICATE = 0x00000202;
        public const int WRAP_WITH_TRUSTED = 0x00000210;
        /// <summary>
        /// The 0x40000000 bit on WRAP_TEMPLATE, UNWRAP_TEMPLATE and ALLOWED_MECHANISMS marks
        /// attributes whose value is an array: of attributes for the two templates, and of
        /// mechanism types for ALLOWED_MECHANISMS.
        /// </summary>
        public const int WRAP_TEMPLATE = 0x40000211;
        public const int UNWRAP_TEMPLATE = 0x40000212;
        public const int HW_FEATURE_TYPE = 0x00000300;
        public const int RESET_ON_INIT = 0x00000301;
        public const int HAS_RESET = 0x00000302;
        public const int PIXEL_X = 0x00000400;
        public const int PIXEL_Y = 0x00000401;
        public const int RESOLUTION = 0x00000402;
        public const int CHAR_ROWS = 0x00000403;
        public const int CHAR_COLUMNS = 0x00000404;
        public const int COLOR = 0x00000405;
        public const int BITS_PER_PIXEL = 0x00000406;
        public const int CHAR_SETS = 0x00000480;
        public const int ENCODING_METHODS = 0x00000481;
        public const int MIME_TYPES = 0x00000482;
        public const int MECHANISM_TYPE = 0x00000500;
        public const int REQUIRED_CMS_ATTRIBUTES = 0x00000501;
        public const int DEFAULT_CMS_ATTRIBUTES = 0x00000502;
        public const int SUPPORTED_CMS_ATTRIBUTES = 0x00000503;
        public const int ALLOWED_MECHANISMS = 0x40000600;
        /// <summary>
        /// unchecked is needed because 0x80000000 is above int.MaxValue; the stored value is
        /// int.MinValue, so codes from this base upward are negative ints in this class.
        /// </summary>
        public const int VENDOR_DEFINED = unchecked((int)0x80000000);
    }
}
