/*
 * Runs the gamepad helpers on fixed inputs and checks their outputs: focus moving between
 * rectangles, a hold timer, remapping buttons and its text form, a radial wheel, and a stick
 * turned into whole aim steps; each test builds its own objects, so no state passes between tests.
 */
using TankTyrant.Pad;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>The gamepad rules: focus moves, hold-to-confirm, remapping, the wheel and the aim ramp.</summary>
    public class PadTests
    {
        [Fact]
        public void Focus_moves_to_the_control_in_line_and_nowhere_past_the_edge()
        {
            var items = new[]
            {
                new NavRect(0, 0, 100, 40),
                new NavRect(0, 100, 100, 40),
                new NavRect(150, 60, 100, 40),
            };
            // Item 1 sits straight below item 0 and item 2 lies to its right; nothing lies above
            // item 0, so Up gives -1, and from -1 (no focus) a move lands on item 0.
            Assert.Equal(1, NavMath.Move(items, 0, NavDir.Down));
            Assert.Equal(-1, NavMath.Move(items, 0, NavDir.Up));
            Assert.Equal(2, NavMath.Move(items, 0, NavDir.Right));
            Assert.Equal(0, NavMath.Move(items, -1, NavDir.Down));
        }

        [Fact]
        public void A_hold_fires_once_after_its_time_and_a_release_before_it_is_a_tap()
        {
            var hold = new HoldTimer();
            hold.Start(0f);
            // Released 0.3 s after starting: no fire, and early marks it as a tap.
            Assert.False(hold.Update(false, 0.3f, out bool early));
            Assert.True(early);
            hold.Start(1f);
            // Started at 1 s, not yet fired at 1.5 s but fired at 1.6 s, so the hold time falls
            // between 0.5 and 0.6 s; at 2 s it does not fire again.
            Assert.False(hold.Update(true, 1.5f, out early));
            Assert.True(hold.Update(true, 1.6f, out early));
            Assert.False(hold.Update(true, 2f, out early));
            Assert.Equal(1f, hold.Progress(2f));
            hold.Update(false, 2.1f, out early);
            Assert.Equal(0f, hold.Progress(2.1f));
        }

        [Fact]
        public void A_remapped_button_leaves_its_old_action_and_survives_a_round_trip()
        {
            var layout = new PadLayout();
            // Giving Fire the West button takes West away from SelfHeal, while Start is refused
            // for Fire.
            Assert.True(layout.Set(PadAction.Fire, PadButton.West));
            Assert.Equal(PadButton.None, layout.Get(PadAction.SelfHeal));
            Assert.False(layout.Set(PadAction.Fire, PadButton.Start));
            string text = layout.Serialize();
            Assert.Equal("Fire=West;SelfHeal=None", text);
            // Parse skips the unknown action and the value 7 that is not a button name, so ZoomIn
            // stays on DpadUp.
            PadLayout back = PadLayout.Parse(text + ";Bogus=North;ZoomIn=7");
            Assert.Equal(PadAction.Fire, back.ActionOn(PadButton.West));
            Assert.Equal(PadButton.None, back.Get(PadAction.SelfHeal));
            Assert.Equal(PadButton.DpadUp, back.Get(PadAction.ZoomIn));
        }

        [Fact]
        public void The_wheel_counts_clockwise_from_noon_and_ignores_the_dead_zone()
        {
            // For four slots (0,1) is noon and slot 0, (1,0) is slot 1, and (-1,0.1) is slot 3;
            // (0.2,0.2) is in the dead zone and gives -1.
            Assert.Equal(0, Radial.Pick(0f, 1f, 4));
            Assert.Equal(1, Radial.Pick(1f, 0f, 4));
            Assert.Equal(3, Radial.Pick(-1f, 0.1f, 4));
            Assert.Equal(-1, Radial.Pick(0.2f, 0.2f, 4));
            (float x, float y) = Radial.Direction(1, 4);
            Assert.Equal(1, Radial.Pick(x, y, 4));
        }

        [Fact]
        public void The_aim_ramp_carries_fractions_and_drops_them_in_the_dead_zone()
        {
            var aim = new AimStick();
            Assert.Equal(0, aim.Step(0.1f, 1f));
            // Half a second at full tilt gives 22 and then 23, which fits 22.5 a step with the
            // half carried; the dead-zone step drops the carry, so -1 gives -22.
            Assert.Equal(22, aim.Step(1f, 0.5f));
            Assert.Equal(23, aim.Step(1f, 0.5f));
            Assert.Equal(0, aim.Step(0f, 0.5f));
            Assert.Equal(-22, aim.Step(-1f, 0.5f));
        }
    }
}
