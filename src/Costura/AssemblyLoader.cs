/*
 * Resolves assemblies the runtime cannot find by loading them from resources embedded in the
 * executing assembly. Attach hooks ResolveAssembly onto the current AppDomain's AssemblyResolve
 * event. Each request first checks a cache of earlier misses, then the assemblies already loaded
 * in the domain, then the resource maps filled in the static constructor. Resources ending in
 * ".zip" are deflate-decompressed into memory, and a matching symbol resource, when present, is
 * loaded together with the assembly. Names not found among the embedded resources are cached so
 * later requests return null at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;


namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Keys are the lowercase simple name, prefixed with the culture name for satellite
        /// assemblies, because ReadFromEmbeddedResources builds its lookup key the same way.
        /// symbolNames uses the same keys for the matching symbol resources.
        /// </summary>
        static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Requested names whose embedded lookup failed. The bool value is never read, so the
        /// concurrent dictionary is used only as a set.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> nullCache = new ConcurrentDictionary<string, bool>();

        static AssemblyLoader()
        {
            assemblyNames.Add("microsoft.windowsazure.storage", "costura.microsoft.windowsazure.storage.dll.zip");

            symbolNames.Add("microsoft.windowsazure.storage", "costura.microsoft.windowsazure.storage.pdb.zip");

        }


        /// <summary>
        /// Maps a null culture to "" so that a null culture and the invariant culture, whose Name
        /// is "", compare equal.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
                return "";
            else
                return culture.Name;
        }

        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                // Only the simple name and culture are compared, ignoring version and public key,
                // so any loaded version satisfies the request.
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null; // Not found
        }

        static void CopyTo(Stream source, Stream destination)
        {
            // Copies in 81920-byte chunks until Read returns 0 at the end of the source.
            byte[] buffer = new byte[81920];

            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        static Stream LoadStream(string fullname)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();

            // A ".zip" resource holds raw deflate data. It is fully decompressed into a
            // MemoryStream and rewound to 0 so the caller reads from the start. The resource and
            // deflate streams are disposed, and the memory stream is returned for the caller to
            // dispose.
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = thisAssembly.GetManifestResourceStream(fullname))
                using (var deflate = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    MemoryStream memoryStream = new MemoryStream();
                    CopyTo(deflate, memoryStream);

                    memoryStream.Position = 0;
                    return memoryStream;
                }
            }

            // Uncompressed resources are returned directly, or null if no resource has that name.
            return thisAssembly.GetManifestResourceStream(fullname);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            // A name missing from the map yields null, which callers treat as "not embedded".
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer from stream.Length, so the stream must report its length.
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // For example, a request for "Foo, Culture=de-DE" gives the key "de-DE.foo", while a
            // neutral-culture request gives "foo".
            string assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }

            // Symbols are optional. With a symbol resource, both byte arrays go to Assembly.Load;
            // otherwise the image is loaded alone.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(string assemblyName)
        {
            // A name that missed before returns null without scanning the domain or reading
            // resources again.
            if (nullCache.ContainsKey(assemblyName))
            {
                return null;
            }

            var name = new AssemblyName(assemblyName);

            // If an assembly is already loaded in the domain, it is returned and no embedded copy
            // is loaded.
            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (assembly == null)
            {
                // The cache key is the full requested string, so a request whose version text
                // differs is looked up afresh.
                nullCache.TryAdd(assemblyName, true);

                // Only when the flags equal exactly Retargetable does it fall back to an ordinary
                // load by name.
                if (name.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }

        public static void Attach()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;

            // Must run before any embedded assembly is needed; Program.Main calls it first. Every
            // call adds another handler.
            currentDomain.AssemblyResolve += (sender, e) => ResolveAssembly(e.Name);
        }
    }
}
