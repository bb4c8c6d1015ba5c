/*
 * Fills delegate-typed static fields of GL that carry GLExtensionAttribute with native functions
 * looked up by name through a caller-supplied loader. LoadAll reads the fields by reflection, asks
 * the loader for each attribute's name and wraps a non-zero pointer in a delegate of the field's
 * own type. A zero pointer is logged and leaves the field unchanged.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using Syvidor.Daltavia.Stubble;

namespace OpenGL
{
    [AttributeUsage(AttributeTargets.Field)]
    sealed class GLExtensionAttribute : Attribute
    {
        public string Name
        {
            get;
            set;
        }
    }

    static class GLExtensionLoader
    {
        public static void LoadAll(LoadDelegate load)
        {
            var fields = typeof(GL).GetFields(
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (fields is null)
            {
                throw new InvalidOperationException(
                    "The specified type does not have any loadable extensions.");
            }
            foreach (var field in fields)
            {
                var glext = field.GetCustomAttributes(typeof(GLExtensionAttribute), false)
                    .OfType<GLExtensionAttribute>()
                    .FirstOrDefault();
                if (glext != null)
                {
                    var ptr = load(glext.Name);
                    if (ptr != IntPtr.Zero)
                    {
                        var marshal = Marshal.GetDelegateForFunctionPointer(ptr, field.FieldType);
                        field.SetValue(null, marshal);
                    }
                    else
                    {
                        DemoPlayer.Instance.Log?.Error($"Unable to load GL extension '{glext.Name}'");
                    }

                }
            }
        }
        /// <summary>
        /// Maps a GL function name to its native address, with IntPtr.Zero meaning not available.
        /// </summary>
        public delegate IntPtr LoadDelegate(string name);
    }
}
