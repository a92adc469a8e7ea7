/*
 * Shows a WPF window that pairs a phone by QR code for a numbered slot. The left column lists this
 * machine's addresses from QrPairing and shows the QR of the pairing code for the chosen one; the
 * right column holds the steps, a status hint and Cancel. A 400 ms timer copies the pairing status
 * into the hint. When QrPairing reports a host and key, the window calls back and closes, and any
 * close stops the timer and disposes the pairing.
 */
using QRCoder;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace SoloCamera.Windows;

public sealed class PairingWindow : Window
{
    readonly QrPairing pairing;
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    public PairingWindow(Action<string,string> paired, int slot = 1)
    {
        Title = $"Phone Pairing · Slot {slot:00}"; Width=760; Height=520; MinWidth=650; MinHeight=480;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        Background=new SolidColorBrush(Color.FromRgb(17,19,22)); Foreground=Brushes.White;
        var root = new Grid(); root.ColumnDefinitions.Add(new ColumnDefinition()); root.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel{ Margin = new Thickness(22) }; root.Children.Add(left);
        var right = new StackPanel{ Margin = new Thickness(18,28,20,18) }; Grid.SetColumn(right,1); root.Children.Add(right);
        Content = root;
        left.Children.Add(new TextBlock{ Text = $"Pair by QR · Slot {slot:00}", FontSize = 24, FontWeight = FontWeights.Bold});
        right.Children.Add(new TextBlock{ Text="Guided pairing", FontSize=22, FontWeight=FontWeights.Bold });
        right.Children.Add(new TextBlock{ Text="1. Join the same Wi-Fi or hotspot.\n\n2. Open Webcam on the phone, or start Screen Rec with Live to OBS.\n\n3. Scan this code and approve the connection on your phone.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,12,0,12) });
        var img = new Image{ Height = 290, Width = 290 }; left.Children.Add(img);
        var hint = new TextBlock{ TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,10,0,8) };
        right.Children.Add(hint);
        // Dispatcher.InvokeAsync makes paired and Close run on the window's thread, whichever
        // thread raises the callback.
        pairing=new QrPairing((host,key)=>Dispatcher.InvokeAsync(()=>{paired(host,key);Close(); }));
        var addresses=QrPairing.Addresses();
        var choice=new ComboBox{ ItemsSource=addresses, Margin=new Thickness(0,3,0,3) };
        left.Children.Add(choice);
        var cancel=new Button{ Content="Cancel", Margin=new Thickness(0,8,0,0), Padding=new Thickness(10) }; cancel.Click += (_,__)=>Close(); right.Children.Add(cancel);
        choice.SelectionChanged+=(_,__)=>{if(choice.SelectedItem is string host)img.Source = CreateQrBitmap(pairing.Code(host));};
        // Selecting index 0 fires the SelectionChanged handler wired above and so draws the first
        // QR; with no addresses no image appears and the hint explains why.
        if(addresses.Length>0)choice.SelectedIndex=0; else hint.Text="Connect this computer to Wi-Fi or your phone hotspot first.";
        // The hint is only overwritten when addresses exist, so the no-network message stays.
        timer.Tick += (_, __) => { if(addresses.Length>0)hint.Text=pairing.Status; };
        timer.Start(); Closed += (_,__)=>{ timer.Stop(); pairing.Dispose(); };
    }
    public static BitmapSource CreateQrBitmap(string code)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(code, QRCodeGenerator.ECCLevel.M);
        // Each module becomes a 6×6 block: 25 modules give a 150×150 bitmap of 22,500 bytes.
        int modules = data.ModuleMatrix.Count, scale = 6, px = modules * scale;
        var pixels = new byte[px * px];
        for(int y=0;y<px;y++) for(int x=0;x<px;x++)
            pixels[y*px+x] = data.ModuleMatrix[y/scale][x/scale] ? (byte)0 : (byte)255;
        // Gray8 uses one byte per pixel, so the stride equals the width px.
        var bmp=BitmapSource.Create(px,px,96,96,System.Windows.Media.PixelFormats.Gray8,null,pixels,px);
        bmp.Freeze(); return bmp;
    }
}
