/*
 * Sets up the cloud clip list so that every CloudClipRow is shown through a control built in code
 * instead of a template in markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RenroLor.Desktop.ViewModels;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;
using System.Runtime.Versioning;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.Views
{
    public partial class CloudView : UserControl
    {
        public CloudView()
        {
            // This must run first, because it loads the markup and assigns the named ClipList
            // control that the next line uses.
            InitializeComponent();
            // The lambda ignores both the row and the name-scope arguments, so each item gets a
            // fresh control from BuildCloudItem, whatever row it shows.
            ClipList.ItemTemplate = new FuncDataTemplate<CloudClipRow>((_, _) => BuildCloudItem());
        }
    }
}
