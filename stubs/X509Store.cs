// Stand-in for the Windows machine certificate store, compiled into src only when not building on
// Windows: .NET on Linux refuses LocalMachine\My, so a LocalMachine store maps to a CurrentUser store
// of its own name ("LocalMachine.My"), where a machine certificate can be added. Other stores are the
// real ones.
using System.Security.Cryptography.X509Certificates;
namespace ServerForgeUltimate;
public sealed class X509Store(StoreName name, StoreLocation location) : IDisposable
{
    readonly System.Security.Cryptography.X509Certificates.X509Store store = location == StoreLocation.LocalMachine ? new($"{location}.{name}", StoreLocation.CurrentUser) : new(name, location);
    public X509Certificate2Collection Certificates => store.Certificates;
    public void Open(OpenFlags flags) => store.Open(flags);
    public void Dispose() => store.Dispose();
}
