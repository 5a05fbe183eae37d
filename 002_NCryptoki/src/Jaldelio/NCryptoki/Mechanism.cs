/*
 * Describes mechanisms: Mechanism pairs a CKM type code with optional parameter bytes for
 * Session.SignInit, MechanismInfo carries a token's limits and flags for one type, and
 * MechanismList keeps the type codes a slot reported. Details are not cached; each FindMechanism
 * call for a listed type asks the module again through INCryptokiMngd.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// A PKCS#11 mechanism (CKM_ type) with its parameter.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Mechanism
    {
        // CKM_RSA_PKCS
        public static readonly Mechanism RSA_PKCS = new Mechanism(0x00000001, null);

        private int m_type;
        /// <summary>
        /// Held by reference, so later changes to the caller's array show through Parameter;
        /// RSA_PKCS passes null here because it takes no parameter.
        /// </summary>
        private byte[] m_parameter;

        public Mechanism(int type, byte[] parameter)
        {
            m_type = type;
            m_parameter = parameter;
        }

        public int Type
        {
            get { return m_type; }
        }

        public byte[] Parameter
        {
            get { return m_parameter; }
        }
    }

    /// <summary>
    /// Information about a mechanism a token supports.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class MechanismInfo
    {
        internal MechanismInfo()
        { }

        public int Type { get; internal set; }

        public int MinKeySize { get; internal set; }

        public int MaxKeySize { get; internal set; }

        public int Flags { get; internal set; }
    }

    /// <summary>
    /// The mechanisms a token supports.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class MechanismList
    {
        private INCryptokiMngd m_ncryptoki;
        private int m_nSlot;
        private List<int> m_types;

        internal MechanismList(int nSlot, List<int> types, INCryptokiMngd ncryptoki)
        {
            m_ncryptoki = ncryptoki;
            m_nSlot = nSlot;
            m_types = types;
        }

        public int Count
        {
            get { return m_types.Count; }
        }

        public MechanismInfo FindMechanism(int type)
        {
            // Types the slot did not report return null without a module call, so callers must
            // check for null instead of catching an exception.
            if (!m_types.Contains(type))
                return null;
            MechanismInfo info = new MechanismInfo();
            int ret = m_ncryptoki.C_GetMechanismInfo(m_nSlot, type, info);
            // Any code other than CKR_OK is raised as CryptokiException; otherwise the same info
            // object handed to the call is returned.
            if (ret != CryptokiException.CKR_OK)
                throw new CryptokiException(ret);
            return info;
        }
    }
}
