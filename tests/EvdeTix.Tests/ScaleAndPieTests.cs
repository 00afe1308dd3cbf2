/*
 * Covers the static zoom and rotation steppers and two small view helpers. DoubleScale's GetNext,
 * GetPrevious and Compare move over a list of scales running from 0.5 to 3. Each call sets the
 * static ReachMax and ReachMin flags, so every assertion reads the flags right after the call that
 * set them. DoubleAngle turns by quarter turns, GetTotal sums pie segments, and StatusClear resets
 * a dialog view model.
 */
using System.Collections.ObjectModel;
using Rain;
using Rain.PieControls;
using Xunit;

namespace EvdeTix.Tests
{
    public class ScaleAndPieTests
    {
        [Fact]
        public void ZoomStepsUpToTheMaximumAndFlagsIt()
        {
            // 2 steps to 3, the top of the list, so ReachMax is set.
            Assert.Equal(3, DoubleScale.GetNext(2));
            Assert.True(DoubleScale.ReachMax);
            Assert.False(DoubleScale.ReachMin);
            // Stepping from 1 to 1.5 clears ReachMax again, because the flags reflect only the
            // latest call.
            Assert.Equal(1.5, DoubleScale.GetNext(1));
            Assert.False(DoubleScale.ReachMax);
            // An unknown scale comes back unchanged.
            Assert.Equal(1.25, DoubleScale.GetNext(1.25));
        }

        [Fact]
        public void ZoomStepsDownToTheMinimumAndFlagsIt()
        {
            Assert.Equal(0.5, DoubleScale.GetPrevious(1));
            Assert.True(DoubleScale.ReachMin);
            Assert.Equal(0.5, DoubleScale.GetPrevious(0.5));
            Assert.False(DoubleScale.ReachMin);
        }

        [Fact]
        public void CompareFlagsTheEndsOfTheScaleList()
        {
            DoubleScale.Compare(0.5);
            Assert.True(DoubleScale.ReachMin);
            DoubleScale.Compare(3);
            Assert.True(DoubleScale.ReachMax);
            Assert.False(DoubleScale.ReachMin);
            // 7 is not in the list, so neither end is flagged.
            DoubleScale.Compare(7);
            Assert.False(DoubleScale.ReachMax || DoubleScale.ReachMin);
        }

        [Fact]
        public void RotationTurnsAQuarterAndWraps()
        {
            Assert.Equal(180, DoubleAngle.GetNext(90));
            // 270 + 90 = 360, which wraps to 0.
            Assert.Equal(0, DoubleAngle.GetNext(270));
        }

        [Fact]
        public void PieTotalSumsTheSegmentValues()
        {
            var pie = new ObservableCollection<PieSegment>
            {
                new PieSegment { Value = 2 },
                new PieSegment { Value = 3.5 }
            };
            Assert.Equal(5.5, pie.GetTotal());
            // An empty collection totals 0, not an error.
            Assert.Equal(0, new ObservableCollection<PieSegment>().GetTotal());
        }

        [Fact]
        public void SendConfirmClearResetsTheDialogButKeepsTheSendingText()
        {
            var vm = new SendConfirmVM { ConfirmText = "a", SecondCount = 9, FailedVisible = true, SendingText = "s" };
            vm.StatusClear();
            Assert.Equal("", vm.ConfirmText);
            // StatusClear sets the countdown back to 2, not to 0.
            Assert.Equal(2, vm.SecondCount);
            Assert.False(vm.FailedVisible);
            Assert.Equal("s", vm.SendingText);
        }
    }
}
