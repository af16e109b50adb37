/*
 * Code-behind for a page whose content comes wholly from its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ChannelChat
{
    [XamlCompilation(XamlCompilationOptions.Compile)/*编译Xaml*/]
    public partial class PhotoPage : ContentPage
    {
        public PhotoPage()
        {
            InitializeComponent();
        }
    }
}
