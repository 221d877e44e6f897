using System.Windows;

namespace DuplicateFinder;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Metin adayı olup olmadığını anlamak için eski/binary kodlamalar
        // (code page 1254 vb.) gerekli.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // The provider is registered before base startup so the code pages exist before the main
        // window opens.
        base.OnStartup(e);
    }
}
