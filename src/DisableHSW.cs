/*
 * Rewrites a .NET assembly handed over as unmanaged memory. It copies the bytes into a managed
 * array, reads them with Mono.Cecil, edits one method's IL, and writes the result into a
 * caller-supplied buffer along with its new length. The edit appends code to the end of
 * LifecycleProvider.ProcessLifecycleLocationUpdate: if IsHSWDismissed is false, that code sets it
 * to true and runs a new PromptActions Confirm. A module initializer hooks AssemblyResolve so that
 * dependencies such as Mono.Cecil load from this plugin's folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace DisableHSW {
    public class DisableHSW {
        /// <summary>
        /// newSize is set to the length of the re-serialized assembly, and exactly that many bytes
        /// are copied to newAssemblyData, so the caller must provide room for the output.
        /// </summary>
        public static void Patch(string assemblyName, IntPtr assemblyData, int size, IntPtr newAssemblyData, ref int newSize) {
            var lowAssemblyName = assemblyName.ToLower();
            var executeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var _assemblyResolver = new DefaultAssemblyResolver();
            // Cecil looks in the plugin's own folder when it needs to resolve references of the
            // assembly it reads and writes.
            _assemblyResolver.AddSearchDirectory(executeFolder);
            var moduleParams = new ReaderParameters { AssemblyResolver = _assemblyResolver };

            byte[] byteArray = new byte[size];
            Marshal.Copy(assemblyData, byteArray, 0, size);
            MemoryStream stream = new MemoryStream(byteArray);
            var assembly = AssemblyDefinition.ReadAssembly(stream, moduleParams);
            // DoPatch swallows its own exceptions, so the assembly is always written back, patched
            // or not.
            DoPatch(assembly);
            MemoryStream outStream = new MemoryStream();
            assembly.Write(outStream);

            byte[] newArray = outStream.ToArray();
            newSize = newArray.Length;
            Marshal.Copy(newArray, 0, newAssemblyData, newSize);
        }

        private static void DoPatch(AssemblyDefinition assembly) {
            // Any failure, such as a missing type or a First with no match, is swallowed. Edits
            // made before that point still stay in the written assembly.
            try {
                var LifecycleProvider = assembly.MainModule.GetType("Providers.LifecycleProvider");

                #region ProcessLifecycleLocationUpdate => confirm the HSW prompt once unless already dismissed
                var ProcessLifecycleLocationUpdate = LifecycleProvider.Methods.First(meth => meth.Name == "ProcessLifecycleLocationUpdate");
                var ProcessLifecycleLocationUpdate_module = ProcessLifecycleLocationUpdate.Module;
                var ProcessLifecycleLocationUpdate_end = ProcessLifecycleLocationUpdate.Body.Instructions.Last();

                var get_IsHSWDismissed = LifecycleProvider.Methods.First(meth => meth.Name == "get_IsHSWDismissed");
                var set_IsHSWDismissed = LifecycleProvider.Methods.First(meth => meth.Name == "set_IsHSWDismissed");

                var Confirm = assembly.MainModule.GetType("Actions.PromptActions/Confirm");
                var ConfirmCtor = Confirm.Methods.First(meth => meth.Name == ".ctor");
                var Confirm_Run = Confirm.Methods.First(meth => meth.Name == "Run");
                var il = ProcessLifecycleLocationUpdate.Body.GetILProcessor();

                // by overwriting last ret statement & adding ret at the end
                ProcessLifecycleLocationUpdate_end.OpCode = OpCodes.Nop;

                // The old final ret is turned into a nop rather than removed, so the same
                // instruction object stays in place. Branches that targeted it still land there
                // and now fall through into the appended code, and the new ret becomes the
                // method's end.
                il.InsertAfter(ProcessLifecycleLocationUpdate_end, il.Create(OpCodes.Ret));

                // From here on the anchor is the new ret. Everything inserted before it runs after
                // the nop, and the brtrue below jumps straight to it.
                ProcessLifecycleLocationUpdate_end = ProcessLifecycleLocationUpdate_end.Next;
                il.InsertBefore(ProcessLifecycleLocationUpdate_end, il.Create(OpCodes.Ldarg_0));
                il.InsertBefore(ProcessLifecycleLocationUpdate_end, il.Create(OpCodes.Callvirt, ProcessLifecycleLocationUpdate_module.ImportReference(get_IsHSWDismissed)));
                // The stack is this, then the getter's bool. If it is true (already dismissed),
                // control skips the rest and returns.
                il.InsertBefore(ProcessLifecycleLocationUpdate_end, il.Create(OpCodes.Brtrue, ProcessLifecycleLocationUpdate_end));

                il.InsertBefore(ProcessLifecycleLocationUpdate_end, il.Create(OpCodes.Ldarg_0));
                il.InsertBefore(ProcessLifecycleLocationUpdate_end, il.Create(OpCodes.Ldc_I4_1));
                il.InsertBefore(ProcessLifecycleLocationUpdate_end, il.Create(OpCodes.Callvirt, ProcessLifecycleLocationUpdate_module.ImportReference(set_IsHSWDismissed)));

                // No arguments are pushed before newobj, so the constructor found must be
                // parameterless. The new Confirm is consumed directly as the receiver of Run.
                il.InsertBefore(ProcessLifecycleLocationUpdate_end, il.Create(OpCodes.Newobj, ProcessLifecycleLocationUpdate_module.ImportReference(ConfirmCtor)));
                il.InsertBefore(ProcessLifecycleLocationUpdate_end, il.Create(OpCodes.Callvirt, ProcessLifecycleLocationUpdate_module.ImportReference(Confirm_Run)));
                #endregion
            } catch {
            }
        }

        /// <summary>
        /// Registers LoadFromSameFolder when the loader loads this plugin, before Patch needs Mono.Cecil.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterLoadFromSameFolder() {
            AppDomain.CurrentDomain.AssemblyResolve += LoadFromSameFolder;
        }

        private static Assembly LoadFromSameFolder(object sender, ResolveEventArgs args) {
            var folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Only the simple name from args.Name is used, e.g. "Mono.Cecil, Version=..." becomes
            // Mono.Cecil.dll, so version and culture are ignored.
            var assemblyPath = Path.Combine(folderPath, new AssemblyName(args.Name).Name + ".dll");            
            // Returning null lets other handlers or the default lookup try to resolve the
            // assembly.
            if (!File.Exists(assemblyPath)) return null;
            return Assembly.LoadFrom(assemblyPath);
        }
    }
}
