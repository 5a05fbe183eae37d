/*
 * A plain holder for the general information reported about the attached library. Cryptoki.Info
 * creates one through the internal constructor and passes it to C_GetInfo, which fills the public
 * setters. Nothing here checks or converts the values.
 */
using System;
using System.Runtime.InteropServices;


namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// General information about the attached Cryptoki library.
    /// </summary>
    [Guid("C34D5989-B762-4273-B111-845BF7A0E96D")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CryptokiInfo: ICryptokiInfo
    {
        private string m_Version;
        private string m_ManufacturerID;
        /// <summary>
        /// Raw flag bits as reported. This class decodes none of them.
        /// </summary>
        private int m_Flags;
        private string m_LibDescription;
        private string m_LibVersion;


        /// <summary>
        /// Internal, so only this assembly creates instances, and outside callers only receive
        /// them.
        /// </summary>
        internal CryptokiInfo()
        { }
  

        public string Version
        {
            get { return m_Version; }
            set { m_Version = value; }
        }

        public string ManufacturerID
        {
            get { return m_ManufacturerID; }
            set { m_ManufacturerID = value; }
        }

        public int Flags
        {
            get { return m_Flags; }
            set { m_Flags = value; }
        }

        public string LibDescription
        {
            get { return m_LibDescription; }
            set { m_LibDescription = value; }
        }

        public string LibVersion
        {
            get { return m_LibVersion; }
            set { m_LibVersion = value; }
        }
    }
}
