/*
 * Holds one channel's number, nickname, chatter count and tip text for binding; each setter stores
 * the value and then raises PropertyChanged with that property's name. The custom channel number
 * lives in a static field that all instances share.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ChannelChat.Models
{
    //Xaml绘制界面定义模型
    public class ChannelInfo : INotifyPropertyChanged
    {
        //用户当前频道号
        private int channelNumber;
        //用户昵称
        private string nickname;

        //用户在当前频道的人数
        private short chaterCount;
        //用户内容显示
        private string channelTip;

        //自定义频道号
        static int customChannelNumber;



        public int ChannelNumber
        {
            get => channelNumber;
            set
            {
                channelNumber = value;
                OnPropertyChanged();
            }
        }
        public string Nickname
        {
            get => nickname;
            set
            {
                nickname = value;
                OnPropertyChanged();
            }
        }


        public short ChaterCount
        {
            get => chaterCount;
            set
            {
                chaterCount = value;
                OnPropertyChanged();
            }
        }

        public string ChannelTip
        {
            get => channelTip;
            set
            {
                channelTip = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// A value set here is seen by every instance, but only this instance raises
        /// PropertyChanged, so bindings on other instances are not told of the change.
        /// </summary>
        public int CustomChannelNumber
        {
            get => customChannelNumber;
            set
            {
                customChannelNumber = value;
                OnPropertyChanged();
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling setter's name, and the null-conditional call
        /// raises nothing when there are no subscribers.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
