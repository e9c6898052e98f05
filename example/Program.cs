// Stand-in for the loader: loads the plug-in from its folder, hands it the image of the assembly
// named on the command line, then loads the rewritten image and runs it as the application would.
// Usage: <plug-in dll> <assembly dll>
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

var plugin = Assembly.LoadFile(Path.GetFullPath(args[0]));
var image = File.ReadAllBytes(args[1]);
var assemblyData = Marshal.AllocHGlobal(image.Length);
var newAssemblyData = Marshal.AllocHGlobal(image.Length * 2);
Marshal.Copy(image, 0, assemblyData, image.Length);

var patchArgs = new object[] { Path.GetFileNameWithoutExtension(args[1]), assemblyData, image.Length, newAssemblyData, 0 };
plugin.GetType("DisableHSW.DisableHSW").GetMethod("Patch").Invoke(null, patchArgs);
var patched = new byte[(int)patchArgs[4]];
Marshal.Copy(newAssemblyData, patched, 0, patched.Length);

var provider = Assembly.Load(patched).GetType("Providers.LifecycleProvider");
var update = provider.GetMethod("ProcessLifecycleLocationUpdate");
var instance = Activator.CreateInstance(provider);
// null takes the early return.
foreach (var location in new[] { null, "home", "work" }) update.Invoke(instance, new object[] { location });
Console.WriteLine("IsHSWDismissed: " + provider.GetProperty("IsHSWDismissed").GetValue(instance));
