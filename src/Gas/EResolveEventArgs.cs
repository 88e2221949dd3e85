namespace Roo
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Tên assembly cần tìm khi AppDomain không nạp được
    /// </summary>
    public class EResolveEventArgs
    {
        public string ResolveName { get; set; }

        public EResolveEventArgs(ResolveEventArgs args)
        {
            // Keeps only the simple name, dropping version, culture and public key token.
            this.ResolveName = new AssemblyName(args.Name).Name;
        }
    }
}
