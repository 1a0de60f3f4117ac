/*
 * Checks three presentation helpers: TextFit choosing a font size and cutting a line that still
 * does not fit, BrowserTransfer carrying a profile over by code, and KeyBindings kept under the
 * persistent data path. The key-binding test swaps that path and puts it back in finally, so later
 * tests in the same partial class see the path they started with.
 */
using System.IO;
using TankTyrant.Meta;
using TankTyrant.Presentation.Game;
using TankTyrant.Presentation.Platform;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace TankTyrant.Tests
{
    /// <summary>The presentation's own helpers: text that fits its rectangle, the keyboard map, and the transfer code.</summary>
    public partial class PresentationTests
    {
        [Fact]
        public void TextFitShrinksALineToTheLargestSizeThatFitsAndBelowItsFloorCutsWithAnEllipsis()
        {
            var style = new GUIStyle { fontSize = 20, richText = true };
            const string text = "A rather long label for a narrow button";
            GUIStyle At(int size) => TextFit.At(style, size);

            // The width is measured at size 17, so between 20 and the floor 15 the largest size
            // that fits is 17 and nothing is cut.
            var fits = TextFit.Line(text, TextFit.Width(text, At(17)), 20, 15, At);
            Assert.Equal((17, text, false), fits);

            // 100 units are too narrow even at the floor, so the size stays 15 and the text is cut
            // to a prefix ending in an ellipsis that fits those 100 units.
            var (size, shown, clipped) = TextFit.Line(text, 100f, 20, 15, At);
            Assert.Equal(15, size);
            Assert.True(clipped);
            Assert.EndsWith("…", shown);
            Assert.StartsWith(shown.TrimEnd('…'), text);
            Assert.True(TextFit.Width(shown, At(15)) <= 100f);

            // A cut through coloured text keeps the closing tag, so the colour does not run on.
            string rich = "<color=#FFD24A>" + text + "</color>";
            // Ellipsis rewrites the string in place and returns true when it had to cut.
            Assert.True(TextFit.Ellipsis(ref rich, new Rect(0, 0, 100f, 20f), style));
            Assert.StartsWith("<color=#FFD24A>A rather", rich);
            Assert.EndsWith("…</color>", rich);
        }

        [Fact]
        public void ATransferCodeBringsTheNameAndTheTiersToAnotherBrowsersProfile()
        {
            var home = PlayerProfile.CreateNew(3);
            home.PlayerName = "Abe";
            home.EasyTiers[0] = 2;
            var away = PlayerProfile.CreateNew(4);
            // A null answer from Apply means the code was accepted.
            Assert.Null(BrowserTransfer.Apply(away, BrowserTransfer.Make(home)));
            Assert.Equal("Abe", away.PlayerName);
            Assert.Equal(home.EasyTiers, away.EasyTiers);
        }

        [Fact]
        public void ARebindingIsKeptInPlayerPrefsAcrossARestartAndAReservedKeyIsRefused()
        {
            // Kept so the finally block can restore the path for other tests.
            string was = Application.persistentDataPath;
            string data = Directory.CreateTempSubdirectory("tt-keys").FullName;
            try
            {
                Application.SetPersistentDataPath(data);
                // ResetAll first, so slot 0 shows its default Space and only slot 1 takes K.
                KeyBindings.ResetAll();
                KeyBindings.Set(KeyBindings.Action.Fire, 1, Key.K);
                Assert.Equal(Key.Space, KeyBindings.Get(KeyBindings.Action.Fire, 0));

                // A start on other data has the defaults; a start on the same data has the binding back.
                Application.SetPersistentDataPath(Directory.CreateTempSubdirectory("tt-keys").FullName);
                // A fresh data folder has no saved binding, so slot 1 is empty.
                Assert.Equal(Key.None, KeyBindings.Get(KeyBindings.Action.Fire, 1));
                Application.SetPersistentDataPath(data);
                Assert.Equal(Key.K, KeyBindings.Get(KeyBindings.Action.Fire, 1));

                // Enter is reserved and cannot be bound, while K can.
                Assert.True(KeyBindings.Reserved(Key.Enter));
                Assert.False(KeyBindings.Reserved(Key.K));
            }
            finally
            {
                Application.SetPersistentDataPath(was);
            }
        }
    }
}
