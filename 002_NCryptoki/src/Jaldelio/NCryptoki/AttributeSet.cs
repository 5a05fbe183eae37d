/*
 * Reads or writes one attribute of a single object within one session. Each access wraps the
 * attribute in a one-element list and calls the module's C_GetAttributeValue or
 * C_SetAttributeValue. Any result other than CKR_OK is thrown as a CryptokiException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
	[Guid("398DFA0C-CFA0-4d4d-88EE-9866D2C2DAC9")]
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class AttributeSet : IAttributeSet
	{
		private INCryptokiMngd cryptoki;
		private int sessionHandle = -1;
		private int objectHandle = -1;

		internal AttributeSet(int session, int handle, INCryptokiMngd module)
		{
			cryptoki = module;
			sessionHandle = session;
			objectHandle = handle;
		}

		public ObjectAttribute this[int type]
		{
			get
			{
				ObjectAttribute attribute = new ObjectAttribute(type);
				List<ObjectAttribute> attributes = new List<ObjectAttribute>();
				attributes.Add(attribute);
				// The getter returns the same ObjectAttribute instance it placed in the list, so
				// the caller sees whatever this call stored in it.
				int result = cryptoki.C_GetAttributeValue(sessionHandle, objectHandle, attributes);
				if (result != CryptokiException.CKR_OK)
				{
					throw new CryptokiException(result);
				}
				return attribute;
			}
			set
			{
				List<ObjectAttribute> attributes = new List<ObjectAttribute>();
				attributes.Add(value);
				long result = cryptoki.C_SetAttributeValue(sessionHandle, objectHandle, attributes);
				if (result != CryptokiException.CKR_OK)
				{
					throw new CryptokiException(result);
				}
			}
		}

		public ObjectAttribute Get(int type)
		{
			return this[type];
		}
	}
}
