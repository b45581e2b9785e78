using System;
using System.Threading;
using DeviceConnections;

namespace KimaldiKeyboardManager
{
    /// <summary>
    /// Collects the code typed on the keyboard of a Kimaldi reader, shows it on the reader's LCD and
    /// raises OnResultKeyboard when the entry is complete ("#" or "E"). A half-typed code is dropped
    /// when the timer expires and the default message is put back.
    /// </summary>
    public class KeyboardManager
    {
        public enum AutenticationType { EMPLOYEE_VISITOR, EMPLOYEE, OPEN, PASSWORD, Card }

        private readonly object _lock = new object();
        private Timer _timer;
        private bool _listening;

        public KeyboardManager(DeviceConnection device, AutenticationType autenticationType)
        {
            Device = device;
            DefaultLCDMessage = autenticationType == AutenticationType.PASSWORD || autenticationType == AutenticationType.Card
                ? "Aproxime o cartão" : "Introduza o código";
        }

        public DeviceConnection Device { get; }
        public string DefaultLCDMessage { get; }

        /// <summary>The code of the last complete entry.</summary>
        public string Code { get; private set; } = "";

        /// <summary>How long a half-typed code is kept.</summary>
        public int TimeoutMilliseconds { get; set; } = 10000;

        public event EventHandler OnResultKeyboard;

        private string _typed = "";

        public void StartKeysListen()
        {
            lock (_lock)
            {
                // A second call returns here, so the handler is never attached twice and no key
                // gets appended twice.
                if (_listening) return;
                _listening = true;
            }
            Device.OnKimaldiKey += Device_OnKimaldiKey;
        }

        private void Device_OnKimaldiKey(object sender, KimaldiKeyEventArgs e)
        {
            bool complete = false;
            lock (_lock)
            {
                // "#" or "E" with nothing typed raises nothing and leaves Code as it was; either
                // way the buffer is emptied.
                if (e.Key == "#" || e.Key == "E")
                {
                    complete = _typed.Length > 0;
                    if (complete) Code = _typed;
                    _typed = "";
                }
                else if (e.Key == "C" || e.Key == "*")
                {
                    _typed = "";
                }
                else
                {
                    _typed += e.Key;
                }
            }
            // Every key cancels any pending expiry, and only an incomplete entry starts a new one,
            // so after a complete entry this class does not put the default message back.
            StopTimer();
            if (complete)
            {
                OnResultKeyboard?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                Device.WriteToLCD(1, 0, _typed);
                StartTimer();
            }
        }

        public void StartTimer()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                // One-shot timer, since Timeout.Infinite gives no period; disposing the old one
                // leaves a single expiry, TimeoutMilliseconds after the last key.
                _timer = new Timer(Expired, null, TimeoutMilliseconds, Timeout.Infinite);
            }
        }

        public void StopTimer()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Expired(object state)
        {
            // Only the half-typed buffer is dropped; Code keeps the last complete entry.
            lock (_lock) _typed = "";
            Device.WriteToLCD(0, 0, DefaultLCDMessage);
        }
    }
}
