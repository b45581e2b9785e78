/*
 * Drives a KeyboardManager by pressing keys on a DeviceConnection and reading its LcdText. The
 * tests check that digits echo on the display, that the hash key raises OnResultKeyboard with the
 * code, and that a timeout resets both the display and the code typed so far.
 */
using System;
using System.Threading;
using DeviceConnections;
using KimaldiKeyboardManager;
using Xunit;

namespace AccessTrack.Tests
{
    public class KeyboardManagerTests
    {
        [Fact]
        public void CodeTypedIsShownAndRaisedWhenComplete()
        {
            DeviceConnection reader = new DeviceConnection { IdDevice = "k1" };
            KeyboardManager keyboard = new KeyboardManager(reader, KeyboardManager.AutenticationType.PASSWORD);
            string result = null;
            keyboard.OnResultKeyboard += (s, e) => result = ((KeyboardManager)s).Code;
            keyboard.StartKeysListen();

            reader.PressKey("4");
            reader.PressKey("2");
            Assert.Equal("42", reader.LcdText);
            Assert.Null(result);
            // The hash key ends the entry; until then the digits only show on the display and the
            // handler has not run.
            reader.PressKey("#");
            Assert.Equal("42", result);
        }

        [Fact]
        public void HalfTypedCodeIsDroppedWhenTheTimerExpires()
        {
            DeviceConnection reader = new DeviceConnection { IdDevice = "k2" };
            KeyboardManager keyboard = new KeyboardManager(reader, KeyboardManager.AutenticationType.PASSWORD) { TimeoutMilliseconds = 200 };
            string result = null;
            keyboard.OnResultKeyboard += (s, e) => result = ((KeyboardManager)s).Code;
            keyboard.StartKeysListen();

            reader.PressKey("7");
            // 600 ms is three times the 200 ms timeout, which leaves room for the timer to fire
            // before the display is checked.
            Thread.Sleep(600);
            Assert.Equal(keyboard.DefaultLCDMessage, reader.LcdText);
            reader.PressKey("9");
            reader.PressKey("#");
            // Only 9 comes back, not 79, so the expired timer also cleared the stored 7.
            Assert.Equal("9", result);
        }
    }
}
