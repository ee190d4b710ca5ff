using System.Reflection;
using System.Runtime.CompilerServices;

// Information about this assembly is defined by the following attributes.
// Change them to the values specific to your project.

[assembly: AssemblyTitle("LandeLia")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("Release")]
[assembly: AssemblyCompany("Pelroria Systems, LLC.")]
[assembly: AssemblyProduct("LandeLia")]
[assembly: AssemblyCopyright("Copyright (c) 2023 Pelroria Systems, LLC.")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// The assembly version has the format "{Major}.{Minor}.{Build}.{Revision}".
// The form "{Major}.{Minor}.*" will automatically update the build and revision,
// and "{Major}.{Minor}.{Build}.*" will update just the revision.
[assembly: AssemblyVersion("4.1.183.0")]
[assembly: AssemblyFileVersion("4.1.183.27427")]
[assembly: AssemblyInformationalVersion("4.1.183+g236b643107")]
