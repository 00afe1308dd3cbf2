/*
 * Exercises language switching. ResourcesManager.ChangeCulture changes the process-wide texts read
 * through Resources and the static resources. A LanguageHelper created before the switch follows
 * it, while one given its own language with SetLanguage keeps that language. CResources swaps its
 * default images for files found in a customlogo folder. Parallel test runs are turned off for the
 * whole assembly because the culture is global.
 */
using System;
using System.Drawing;
using System.IO;
using Rain;
using RainData.Properties;
using Xunit;

// These tests switch the process-wide culture; no other test may run beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdeTix.Tests
{
    // One class, so the tests that switch the global culture do not run at the same time.
    public class TextsTests
    {
        [Fact]
        public void ChangeCultureSwitchesTheTexts()
        {
            var helper = new LanguageHelper();
            // The helper was created before this switch, yet it reports zh-CN afterwards, so it
            // follows the global culture.
            ResourcesManager.ChangeCulture("zh-CN");
            Assert.Equal("zh-CN", ResourcesManager.CurrentUsedCultureName);
            Assert.Equal("二维码", Resources.qrcode);
            Assert.Equal("zh-CN", helper.SelectedLanguage.CultureName);
            Assert.Equal("开始上课", helper.GetMsgLableValue("lessonstart"));
            Assert.Equal("通知", ResourcesManager.CurResourcesManager.GetValueByKeyFromStaticResource("NOTIFICATION"));
            ResourcesManager.ChangeCulture("en-US");
            Assert.Equal("en-US", ResourcesManager.CurrentUsedCultureName);
            Assert.Equal("QR code", Resources.qrcode);
            Assert.Equal("Start lesson", helper.GetMsgLableValue("lessonstart"));
        }

        [Fact]
        public void LanguageHelperKeepsItsOwnLanguage()
        {
            // Starting from en-US keeps the result independent of which test ran before.
            ResourcesManager.ChangeCulture("en-US");
            var helper = new LanguageHelper();
            helper.SetLanguage("zh-CN");
            Assert.Equal("zh-CN", helper.SelectedLanguage.CultureName);
            // With true the helper's own zh-CN text comes back. With false it returns the text for
            // the global en-US culture.
            Assert.Equal("秒", helper.GetMsgLableValue("unit_ss", true));
            Assert.Equal("s", helper.GetMsgLableValue("unit_ss", false));
            // SetLanguage on the helper leaves the global Resources in en-US.
            Assert.Equal("QR code", Resources.qrcode);
        }

        [Fact]
        public void BitmapsLoadInTheSelectedLanguage()
        {
            Assert.NotNull(new LanguageHelper().GetMsgLableBitmap("help_detail", true));
        }

        [Fact]
        public void CustomLogoIsReadFromItsFolderAndDefaultRestoresTheOwn()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "customlogo");
            Directory.CreateDirectory(dir);
            try
            {
                // A 3 by 2 image saved as back.png; its width of 3 tells it apart from the default
                // image, whose width is 1.
                using (var bmp = new Bitmap(3, 2)) bmp.Save(Path.Combine(dir, "back.png"));
                CResources.SetDefault(false);
                Assert.Equal(3, CResources.Back.Width);
                Assert.Equal(1, CResources.WhiteLogo.Width); // no custom white logo: the default stays
                CResources.SetDefault(true);
                Assert.Equal(1, CResources.Back.Width);
            }
            finally
            {
                // The folder is removed even when an assertion fails, so no custom logo is left
                // behind for later runs.
                Directory.Delete(dir, true);
            }
        }
    }
}
