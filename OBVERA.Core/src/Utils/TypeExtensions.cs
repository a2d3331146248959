using System.Reflection;

namespace OBVERA.Core.Utils;

public static class TypeExtensions
{
    /// <summary>
    /// Every type of every assembly loaded in the app domain. An assembly whose types cannot all
    /// be loaded gives the ones that can; the entries it could not load are null.
    /// </summary>
    public static IEnumerable<Type?> GetLoadableTypes()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type?[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            foreach (Type? type in types)
                yield return type;
        }
    }
}
