/*
 * Lets the user view and change the chat channel number held in MainCtrl.mainData.ChannelInfo,
 * which is also the page's binding context. The number is shown as six digits when the page
 * appears and is applied when it disappears. The public and custom channel buttons only write the
 * text box and pop the page, so the Disappearing handler does the joining. Requesting a new
 * channel instead clears the channel and sends a create request directly.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ChannelChat.Models;

namespace ChannelChat
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChannelPage : ContentPage
	{
		public ChannelPage ()
		{
			InitializeComponent ();
            this.BindingContext = MainCtrl.mainData.ChannelInfo;

            versionString.Text = string.Format("频道聊天 版本 {0}", MainCtrl.appVersionString);
        }
        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            // Pads to six digits, so channel 42 shows as "000042".
            channelNumber.Text = string.Format("{0:000000}", MainCtrl.mainData.ChannelInfo.ChannelNumber);
        }
        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            int channelNum;
            if (string.IsNullOrEmpty(channelNumber.Text))
            {
                // An empty box means channel 0, the same value the public channel button writes as
                // "000000".
                channelNum = 0;
            }else
            {
                // Numeric keyboard and a six-character limit keep this within int range; text that
                // is no whole number, such as a lone minus sign, keeps the current channel.
                if (!int.TryParse(channelNumber.Text, out channelNum))
                {
                    channelNum = MainCtrl.mainData.ChannelInfo.ChannelNumber;
                }
            }
            // Clear and join run only on a real change, so leaving the page unedited sends
            // nothing; the clear comes before the join request.
            if(channelNum != MainCtrl.mainData.ChannelInfo.ChannelNumber)
            {
                MainCtrl.mainData.ChannelInfo.ChannelNumber = channelNum;
                MainCtrl.ClearChannel();
                MainCtrl.SendJoinChannel();
            }
        }
        private async void ChannelRequest_Clicked(object sender, EventArgs e)
        {
            MainCtrl.ClearChannel();
            MainCtrl.SendCreateChannel();

            await Navigation.PopAsync();
        }
        private async void BackButton_Clicked(System.Object sender, System.EventArgs e)
        {
            await Navigation.PopAsync();
        }
        private async void JoinPublicChannel_Clicked(System.Object sender, System.EventArgs e)
        {
            // Popping raises Disappearing, which parses this text and joins channel 0 if it
            // differs from the current one.
            channelNumber.Text = "000000";
            await Navigation.PopAsync();
        }
        private async void JoinCustomChannel_Clicked(System.Object sender, System.EventArgs e)
        {
            // ToString adds no padding, which is fine because Disappearing parses the text back to
            // an int.
            channelNumber.Text = MainCtrl.mainData.ChannelInfo.CustomChannelNumber.ToString();
            await Navigation.PopAsync();
        }
        private void BackgroundButton_Clicked(System.Object sender, System.EventArgs e)
        {
            Device.OpenUri(new System.Uri("http://www.chatvendor.example/ChannelChat/AppBackgroundSetting.html", System.UriKind.Absolute));
        }
        private async void Button_Clicked(System.Object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new PhotoPage());//测试添加图片
        }
    }
}
