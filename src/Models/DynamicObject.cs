using System.Collections.Generic;
using System.Reflection;

namespace Intel.My.Bootstrapper.UX.Models
{
    /// <summary>
    /// Assemblies loaded at run time under an alias, and static calls into them by reflection.
    /// </summary>
    static class DynamicObject
    {
        private static Dictionary<string, Assembly> _libraries = new Dictionary<string, Assembly>();

        public static void LoadLibrary(string path, string alias)
        {
            _libraries[alias] = Assembly.LoadFrom(path);
        }

        public static object Call(string alias, string typeName, string methodName, object[] args)
        {
            MethodInfo method = _libraries[alias].GetType(typeName, true).GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
            return method.Invoke(null, args);
        }
    }
}
