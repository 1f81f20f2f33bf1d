// Replacement for the maker's Calbevia.DotNet.Composition (not available): the trusted-key assembly scan run in
// another AppDomain, and the resolver of dependencies from a list of folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Calbevia.DotNet.Composition
{
    public static class AssemblyScanner
    {
        /// <summary>
        /// In a separate AppDomain, finds the assemblies of the folders (recursively where the flag says) that are signed
        /// with one of the trusted public keys and have a type carrying the export attribute
        /// </summary>
        /// <returns>The name and the path of each assembly found</returns>
        public static List<Tuple<AssemblyName, string>> DiscoverStrongExportAssembliesInAnotherAppDomain(AssemblyName oCaller, Type oExportAttributeType, IEnumerable<Tuple<string, bool>> aFolders, IEnumerable<string> aDependencyFolders, string strSearchPattern, byte[][] aTrustedKeys, string strNLogConfigFilePath)
        {
            var oSetup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(AssemblyScanner).Assembly.Location) };
            var oDomain = AppDomain.CreateDomain($"{oCaller.Name} assembly scanner", null, oSetup);
            try
            {
                var oScanner = (Scanner)oDomain.CreateInstanceFromAndUnwrap(typeof(Scanner).Assembly.Location, typeof(Scanner).FullName);
                return oScanner.Scan(oExportAttributeType.FullName, aFolders.ToArray(), aDependencyFolders.ToArray(), strSearchPattern, aTrustedKeys);
            }
            finally
            {
                AppDomain.Unload(oDomain);
            }
        }

        private class Scanner : MarshalByRefObject
        {
            public List<Tuple<AssemblyName, string>> Scan(string strAttributeTypeName, Tuple<string, bool>[] aFolders, string[] aDependencyFolders, string strSearchPattern, byte[][] aTrustedKeys)
            {
                var aFound = new List<Tuple<AssemblyName, string>>();
                AssemblyResolver.Create(aFolders.Select(f => f.Item1).Union(aDependencyFolders).ToArray());

                foreach (var oFolder in aFolders.Where(f => Directory.Exists(f.Item1)))
                {
                    foreach (var strFile in Directory.GetFiles(oFolder.Item1, strSearchPattern, oFolder.Item2 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            var oName = AssemblyName.GetAssemblyName(strFile);
                            var abKey = oName.GetPublicKey();
                            if (abKey == null || abKey.Length == 0 || !aTrustedKeys.Any(k => k != null && k.SequenceEqual(abKey)))
                            {
                                continue;
                            }
                            if (GetLoadableTypes(Assembly.LoadFrom(strFile)).Any(t => HasAttribute(t, strAttributeTypeName)))
                            {
                                aFound.Add(Tuple.Create(oName, strFile));
                            }
                        }
                        catch (BadImageFormatException)
                        {
                            // not a managed assembly
                        }
                        catch (FileLoadException)
                        {
                        }
                    }
                }
                return aFound;
            }

            private static IEnumerable<Type> GetLoadableTypes(Assembly oAssembly)
            {
                try
                {
                    return oAssembly.GetTypes();
                }
                catch (ReflectionTypeLoadException oEx)
                {
                    return oEx.Types.Where(t => t != null);
                }
            }

            private static bool HasAttribute(Type oType, string strAttributeTypeName)
            {
                try
                {
                    return oType.GetCustomAttributesData().Any(a => a.AttributeType.FullName == strAttributeTypeName);
                }
                catch (FileNotFoundException)
                {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Resolves the assemblies that the runtime cannot find from the discovery folders and their subfolders
    /// </summary>
    public class AssemblyResolver
    {
        public static AssemblyResolver Instance { get; private set; }

        public IEnumerable<string> DiscoveryFolders { get; private set; } = Enumerable.Empty<string>();

        public static AssemblyResolver Create(params string[] astrFolders)
        {
            if (Instance == null)
            {
                Instance = new AssemblyResolver();
                AppDomain.CurrentDomain.AssemblyResolve += Instance.OnAssemblyResolve;
            }
            Instance.DiscoveryFolders = astrFolders;
            return Instance;
        }

        private Assembly OnAssemblyResolve(object oSender, ResolveEventArgs oArgs)
        {
            var strName = new AssemblyName(oArgs.Name).Name;
            var oLoaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == strName);
            if (oLoaded != null)
            {
                return oLoaded;
            }
            foreach (var strFolder in DiscoveryFolders.Where(Directory.Exists))
            {
                var strFile = Directory.GetFiles(strFolder, strName + ".dll", SearchOption.AllDirectories).Concat(Directory.GetFiles(strFolder, strName + ".exe", SearchOption.AllDirectories)).FirstOrDefault();
                if (strFile != null)
                {
                    return Assembly.LoadFrom(strFile);
                }
            }
            return null;
        }
    }
}
