/*
 * Loads a SubjQuesReplyInfo into the picture-and-text view model: copies its ID, derives picture
 * and text flags, resets zoom, rotation and offset, and enables sending only for items not yet
 * sent.
 */
using EvdeTix;

namespace Rain
{
    public class SubjReplyVM : PicTextVM
    {
        public void SetModel(SubjQuesReplyInfo item)
        {
            ID = item.ID;

            HasPic = Utils.ContainsPicExtension(item.Pic);

            ShowPic = this.HasPic;

            HasText = !string.IsNullOrEmpty(item.Content);

            ZoomScale = 1;
            RotateAngle = 0;
            MinScaleEnable = true;
            MaxScaleEnable = true;
            TranslateX = 0;
            TranslateY = 0;

            SendEnable = !item.IsSend;
        }
    }
}
