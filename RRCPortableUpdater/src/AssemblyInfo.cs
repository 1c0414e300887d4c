using System.Windows;
using System.Reflection;

[assembly: AssemblyTitle("RRC Portable Updater")]
[assembly: AssemblyDescription("RRC Portable Updater")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Example Software")]
[assembly: AssemblyProduct("RRC Portable Updater")]
[assembly: AssemblyCopyright("")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion("1.3.5.0")]
[assembly: AssemblyFileVersion("1.3.5.0")]
