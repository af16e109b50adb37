using Xamarin.Forms;

namespace ChannelChat
{
    /// <summary>
    /// 聊天信息输入框
    /// </summary>
    public class MyEditor : Editor
    {
    }
}
