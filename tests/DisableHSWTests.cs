/*
 * Checks the patch end to end: each test passes an assembly image through PatchImage the way the
 * loader does, loads the returned bytes and drives ProcessLifecycleLocationUpdate by reflection.
 * The first test counts lines printed by Confirm to see each instance confirmed at most once; the
 * second checks that an image lacking a patched type still loads and runs unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Mono.Cecil;
using Xunit;

namespace DisableHSW.Tests {
    public class DisableHSWTests {
        // Hands the image over as the loader does, in unmanaged buffers, and reads newSize back.
        private static byte[] PatchImage(string path) {
            var image = File.ReadAllBytes(path);
            var assemblyData = Marshal.AllocHGlobal(image.Length);
            // Patch writes the new image here and reports its length through newSize, so only that
            // many bytes are copied back.
            var newAssemblyData = Marshal.AllocHGlobal(image.Length * 2);
            try {
                Marshal.Copy(image, 0, assemblyData, image.Length);
                int newSize = 0;
                DisableHSW.Patch(Path.GetFileNameWithoutExtension(path), assemblyData, image.Length, newAssemblyData, ref newSize);
                var patched = new byte[newSize];
                Marshal.Copy(newAssemblyData, patched, 0, newSize);
                return patched;
            } finally {
                // Freed in finally so both unmanaged buffers are released even when Patch throws.
                Marshal.FreeHGlobal(assemblyData);
                Marshal.FreeHGlobal(newAssemblyData);
            }
        }

        [Fact]
        public void UpdateConfirmsTheHSWPromptOnceUnlessDismissed() {
            var provider = Assembly.Load(PatchImage(typeof(Providers.LifecycleProvider).Assembly.Location)).GetType("Providers.LifecycleProvider");
            var update = provider.GetMethod("ProcessLifecycleLocationUpdate");
            var isHSWDismissed = provider.GetProperty("IsHSWDismissed");
            var console = Console.Out;
            var output = new StringWriter();
            // Each confirmation prints one line, so counting non-empty lines counts confirmations;
            // after the first "home" update the output holds one line, giving 1.
            Func<int> confirmations = () => output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length;
            // Redirected only inside the try and restored in finally, so later tests write to the
            // real console again.
            Console.SetOut(output);
            try {
                var instance = Activator.CreateInstance(provider);
                update.Invoke(instance, new object[] { "home" });
                Assert.Equal(1, confirmations());
                Assert.True((bool)isHSWDismissed.GetValue(instance));
                // IsHSWDismissed is now true, so neither these updates nor the null one add a
                // line.
                update.Invoke(instance, new object[] { "work" });
                update.Invoke(instance, new object[] { null });
                Assert.Equal(1, confirmations());

                // null takes the early return, which still reaches the prompt.
                update.Invoke(Activator.CreateInstance(provider), new object[] { null });
                Assert.Equal(2, confirmations());

                // Dismissed before its first update, this instance must get no confirmation, so
                // the count stays at 2.
                var dismissed = Activator.CreateInstance(provider);
                isHSWDismissed.SetValue(dismissed, true);
                update.Invoke(dismissed, new object[] { "home" });
                Assert.Equal(2, confirmations());
            } finally {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void AssemblyMissingAPatchedTypeComesBackUnpatched() {
            var path = Assembly.GetExecutingAssembly().Location;
            // The returned image must load and keep the input's assembly name.
            var patched = Assembly.Load(PatchImage(path));
            Assert.Equal(Path.GetFileNameWithoutExtension(path), patched.GetName().Name);

            // Without Confirm the update must still run as it was, not end in a nop.
            var application = AssemblyDefinition.ReadAssembly(typeof(Providers.LifecycleProvider).Assembly.Location);
            var promptActions = application.MainModule.GetType("Actions.PromptActions");
            // Mono.Cecil drops the nested Confirm type and writes the result to a temp file,
            // giving an application with LifecycleProvider but no Confirm.
            promptActions.NestedTypes.Remove(promptActions.NestedTypes.First(type => type.Name == "Confirm"));
            var withoutConfirm = Path.GetTempFileName();
            application.Write(withoutConfirm);
            var provider = Assembly.Load(PatchImage(withoutConfirm)).GetType("Providers.LifecycleProvider");
            var instance = Activator.CreateInstance(provider);
            provider.GetMethod("ProcessLifecycleLocationUpdate").Invoke(instance, new object[] { "home" });
            // "home" in Location shows the original body ran; IsHSWDismissed staying false shows
            // no confirmation was added.
            Assert.Equal("home", provider.GetField("Location").GetValue(instance));
            Assert.False((bool)provider.GetProperty("IsHSWDismissed").GetValue(instance));
        }
    }
}
