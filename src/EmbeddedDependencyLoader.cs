using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace InputStitch
{
    internal static class EmbeddedDependencyLoader
    {
        private const string ViGEmAssemblyName = "Nefarius.ViGEm.Client";
        private const string ViGEmResourceName = "InputStitch.ThirdParty.Nefarius.ViGEm.Client.dll";
        private static bool registered;

        /// <summary>
        /// Registering twice would attach the resolver twice, so only the first call has any
        /// effect.
        /// </summary>
        public static void Register()
        {
            if (registered) return;
            registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            AssemblyName requested;
            try { requested = new AssemblyName(args.Name); }
            catch { return null; }

            // Every other assembly gets null, so the normal resolution failure still applies to
            // them.
            if (!string.Equals(requested.Name, ViGEmAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            Assembly executing = Assembly.GetExecutingAssembly();
            // The ViGEm assembly is preferably embedded gzip-compressed; a plain .dll resource is
            // used as a fallback.
            Stream compressed = executing.GetManifestResourceStream(ViGEmResourceName + ".gz");
            bool gzip = compressed != null;
            // Returns null when neither resource is present, which leaves the load failure to the
            // runtime.
            using (Stream raw = compressed ?? executing.GetManifestResourceStream(ViGEmResourceName))
            {
                if (raw == null) return null;
                using (MemoryStream buffer = new MemoryStream())
                {
                    // Disposing the GZipStream also closes the raw stream. The outer using then
                    // disposes it a second time, which streams allow.
                    using (Stream source = gzip ? new GZipStream(raw, CompressionMode.Decompress) : raw)
                    {
                        source.CopyTo(buffer);
                    }
                    // The assembly is loaded from bytes, so the ViGEm assembly needs no file on
                    // disk.
                    return Assembly.Load(buffer.ToArray());
                }
            }
        }
    }
}
