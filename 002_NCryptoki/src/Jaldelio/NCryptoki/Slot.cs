/*
 * Represents the slots of the loaded library. SlotList wraps a list of Slot objects and finds one
 * by position or slot ID; each Slot keeps only its ID and the INCryptokiMngd link, and queries the
 * module whenever Info, Token or ToString is read. SlotInfo is filled through internal setters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// A slot of the attached Cryptoki library.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Slot
    {
        private INCryptokiMngd m_ncryptoki;
        private int m_nSlot;

        internal Slot(INCryptokiMngd ncryptoki, int nSlot)
        {
            m_ncryptoki = ncryptoki;
            m_nSlot = nSlot;
        }

        public int SlotID
        {
            get { return m_nSlot; }
        }

        public SlotInfo Info
        {
            get
            {
                // A fresh SlotInfo per read, so flags such as CKF_TOKEN_PRESENT reflect the slot
                // now; a non-OK code throws CryptokiException.
                SlotInfo info = new SlotInfo();
                int ret = m_ncryptoki.C_GetSlotInfo(m_nSlot, info);
                if (ret != CryptokiException.CKR_OK)
                    throw new CryptokiException(ret);
                return info;
            }
        }

        public Token Token
        {
            // Every read builds a new Token for this slot, so two reads give distinct instances.
            get { return new Token(this, m_ncryptoki); }
        }

        public override string ToString()
        {
            // Goes through Info, so ToString calls the module and can throw CryptokiException.
            return Info.Description;
        }
    }

    /// <summary>
    /// Slot-specific information.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class SlotInfo
    {
        /// <summary>
        /// Bit in Flags set when a token is in the slot: test with (Flags &amp; CKF_TOKEN_PRESENT)
        /// != 0.
        /// </summary>
        public const int CKF_TOKEN_PRESENT = 0x00000001;

        internal SlotInfo()
        { }

        public string Description { get; internal set; }

        public string ManufacturerID { get; internal set; }

        public int Flags { get; internal set; }

        public string HardwareVersion { get; internal set; }

        public string FirmwareVersion { get; internal set; }
    }

    /// <summary>
    /// The slots of the attached Cryptoki library.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class SlotList : IEnumerable
    {
        private List<Slot> m_slots;

        internal SlotList(List<Slot> slots)
        {
            m_slots = slots;
        }

        public int Count
        {
            get { return m_slots.Count; }
        }

        public Slot this[int index]
        {
            get { return m_slots[index]; }
        }

        public Slot GetSlot(int id)
        {
            // Linear search by slot ID; List.Find returns null when no slot matches, unlike the
            // indexer, which throws for a bad position.
            return m_slots.Find(delegate(Slot slot) { return slot.SlotID == id; });
        }

        public IEnumerator GetEnumerator()
        {
            return m_slots.GetEnumerator();
        }
    }
}
