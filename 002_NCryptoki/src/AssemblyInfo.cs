using System;
using System.Reflection;
using System.Runtime.InteropServices;

/////////////////////////////////
//
// General Assembly Information
//
/////////////////////////////////

#region [ General Information ]

[assembly: AssemblyTitle("NCryptoki")]
[assembly: AssemblyCompany("Jaldelio")]
[assembly: AssemblyProduct("NCryptoki")]
[assembly: AssemblyDescription("Native Cryptoki Interface for .Net")]
[assembly: AssemblyCopyright("Copyright © 2009 Jaldelio")]
[assembly: AssemblyTrademark("NCryptoki is a trademark of Jaldelio")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(true)]

#pragma warning disable 618,672

#endregion [ General Information ]


//////////////////////
//
// Assembly Version
//
//////////////////////

#region [ Assembly Version ]

[assembly: AssemblyVersion("1.6.3.1")]

#endregion [ Assembly Version ]

//////////////////////
//
// Assembly Key File
//
//////////////////////

#region [ Assembly Key File ]

[assembly: AssemblyKeyFile("..\\..\\NCryptokiKey.snk")]

#endregion [ Assembly Key File ]

//////////////////////
//
// Assembly CLS-Compliance
//
//////////////////////

#region [ Assembly CLS-Compliance ]

[assembly: System.CLSCompliant(true)]

#endregion [ Assembly CLS-Compliance ]
