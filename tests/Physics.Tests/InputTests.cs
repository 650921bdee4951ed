/*
 * Checks how InputSet turns a chord of keys and mouse buttons into pressed, released and one-frame
 * edge states, read through InputMonitor, and how ConfigEntry parses one line of a key config.
 * Each test starts a fresh sandbox and moves input forward one frame at a time with NextFrame, so
 * every assertion sees the state after the last poll.
 */
using Physics.Config;
using SdlDotNet;
using Xunit;
using static Physics.Tests.Sandbox;

namespace Physics.Tests
{
    /// <summary>
    /// Key chords as InputSet reads them from InputMonitor, and the Key Configs files they come from.
    /// </summary>
    public class InputTests
    {
        public InputTests()
        {
            Start();
        }

        static void NextFrame()
        {
            // Events are polled before UpdateStates, so keys set since the last frame count in
            // this frame.
            Events.Poll();
            InputMonitor.UpdateStates();
        }

        [Fact]
        public void ChordFiresOnceWhenCompleteAndReleasesWhenOneKeyLetGo()
        {
            InputSet save = new InputSet(Key.A);
            save.SetTo("LCtrl + s");
            KeyDown(Key.LeftControl);
            NextFrame();
            // Half a chord does not count as pressed.
            Assert.False(save.isPressed());
            KeyDown(Key.S);
            NextFrame();
            Assert.True(save.wasPressed());
            // wasPressed holds for one frame only, while the chord itself stays held.
            NextFrame();
            Assert.False(save.wasPressed());
            Assert.True(save.isPressed());
            // Letting go of any one key releases the whole chord, and wasReleased fires on that
            // frame.
            KeyUp(Key.LeftControl);
            NextFrame();
            Assert.True(save.wasReleased());
            Assert.False(save.isPressed());
            KeyUp(Key.S);
            NextFrame();
            // The last key coming up fires no second release.
            Assert.False(save.wasReleased());
            Assert.True(save.isReleased());
        }

        [Fact]
        public void SetToReplacesTheBindingAndSkipsUnknownNames()
        {
            InputSet set = new InputSet(Key.P);
            // SetTo replaces the P binding from the constructor and drops the unknown name, so the
            // chord becomes Q plus the secondary mouse button.
            set.SetTo("Q + MouseSec + NoSuchKey");
            KeyDown(Key.P);
            KeyDown(Key.Q);
            NextFrame();
            // P is no longer bound, and Q alone is short of the chord.
            Assert.False(set.isPressed());
            Button(MouseButton.SecondaryButton, true);
            NextFrame();
            Assert.True(set.wasPressed());
            KeyUp(Key.P);
            KeyUp(Key.Q);
            Button(MouseButton.SecondaryButton, false);
            NextFrame();

            // A binding left with no known names reads as held but never newly pressed.
            set.SetTo("NoSuchKey");
            Assert.True(set.isPressed());
            Assert.False(set.wasPressed());
        }

        [Fact]
        public void ConfigEntryTakesNameAndKeysAndDropsComments()
        {
            ConfigEntry entry = new ConfigEntry();
            // Text after # is dropped, and the spaces around the name and the keys are trimmed.
            Assert.True(entry.Set("pause = LCtrl + P  # comment"));
            Assert.Equal("pause", entry.Varible);
            Assert.Equal("LCtrl + P", entry.Keys);
            // A commented-out line, an empty line and a line with two equals signs are all
            // rejected.
            Assert.False(new ConfigEntry().Set("# pause = P"));
            Assert.False(new ConfigEntry().Set(""));
            Assert.False(new ConfigEntry().Set("a = b = c"));
        }
    }
}
