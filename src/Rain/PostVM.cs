using EvdeTix;

namespace Rain
{
    /// <summary>
    /// Display state of the post on screen: zoom, rotation, pan and whether it can still be sent.
    /// </summary>
    public class PostVM : PicTextVM
    {
        public void SetModel(PostInfo item)
        {
            ID = item.ID;
            HasPic = Utils.ContainsPicExtension(item.Pic);
            ShowPic = this.HasPic;
            HasText = !string.IsNullOrEmpty(item.Content);
            ClearStatus();
            // A post that has already been sent to the class cannot be sent again.
            SendEnable = !item.IsSend;
        }
    }
}
