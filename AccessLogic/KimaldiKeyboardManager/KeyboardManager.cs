/*
 * Collects the digits typed on a terminal keypad into a user number and a password, and raises
 * OnResultKeyboard once Enter ends the password. StartKeysListen arms the collector, AddKey and
 * EnterCommand feed it, and StopKeysListen or ResetInfoListen clear it. The stage and the typed
 * text are shared under one lock, because the timeout timer fires on another thread. The timer
 * runs only after StartTimer, and it is stopped by a finished entry or by StopKeysListen. Only the
 * Password and ByCardAndPassword modes take keys; ByCardAndPassword skips the user number stage.
 */
using System;
using System.Timers;
using DeviceConnections;

namespace KimaldiKeyboardManager
{
    /// <summary>
    /// Gathers the keys typed on the keypad of a Kimaldi/Tarjoo terminal.
    /// Password: user number, Enter, password, Enter. CardAndPassword/ByCardAndPassword: the card is read apart and
    /// only the password is typed, then Enter. Each finished entry raises OnResultKeyboard; an entry left unfinished
    /// for EntryTimeoutSeconds is dropped and the terminal shows its default message again.
    /// </summary>
    public class KeyboardManager
    {
        /// <summary>
        /// CardAndPassword has the same value as ByCardAndPassword, so the two behave alike and
        /// ToString of that value may give either name.
        /// </summary>
        public enum AutenticationType
        {
            ByCard,
            ByCardAndFingerprint,
            ByCardAndPassword,
            ByOptic,
            CardOrPassword,
            CngSequentialWithWiegandIn,
            Password,
            CardAndPassword = ByCardAndPassword
        }

        /// <summary>
        /// The timer interval is 10 * 1000 = 10000 ms; AutoReset false makes it fire once for each
        /// StartTimer.
        /// </summary>
        private const int EntryTimeoutSeconds = 10;
        /// <summary>
        /// Nine digits reach at most 999999999, which is below Int32.MaxValue (2147483647), so
        /// Convert.ToInt32 in EnterCommand cannot overflow on the kept digits.
        /// </summary>
        private const int MaxUserNumberDigits = 9;
        private const string NumberPrompt = "Numero: ";
        private const string PasswordPrompt = "Introduza Password: ";

        /// <summary>
        /// Guards _listening, _readingPassword and the typed text against the Elapsed handler,
        /// which runs on a thread pool thread.
        /// </summary>
        private readonly object _lock = new object();
        private readonly DeviceConnection _device;
        private readonly Timer _timer;
        private bool _listening;
        /// <summary>
        /// False while the number is typed and true while the password is typed; ClearEntry sets it
        /// to false, so callers set it back to IsPasswordOnly.
        /// </summary>
        private bool _readingPassword;
        private string _userNumber = string.Empty;
        private string _password = string.Empty;

        public event OnResultKeyboardEventHandler OnResultKeyboard;

        public KeyboardManager(DeviceConnection device, AutenticationType autType)
        {
            _device = device;
            AutType = autType;
            // The query filters out nulls, so a null result means no row held a message, and the
            // fixed text is used instead.
            object message = AccessLogic.DataBase.Scalar("SELECT defaultLCDMessage FROM Parameters WHERE defaultLCDMessage IS NOT NULL LIMIT 1");
            DefaultLCDMessage = message != null ? message.ToString() : "Passe o cartao";
            _timer = new Timer(EntryTimeoutSeconds * 1000);
            _timer.AutoReset = false;
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
        }

        public AutenticationType AutType { get; private set; }

        public string DefaultLCDMessage { get; private set; }

        // In this mode (CardAndPassword is the same value) the card comes apart and the keypad only gives its password.
        private bool IsPasswordOnly
        {
            get { return AutType == AutenticationType.ByCardAndPassword; }
        }

        public void StartKeysListen()
        {
            lock (_lock)
            {
                ClearEntry();
                _readingPassword = IsPasswordOnly;
                _listening = true;
            }
        }

        public void StopKeysListen()
        {
            lock (_lock)
            {
                _listening = false;
                ClearEntry();
            }
            StopTimer();
        }

        public void StartTimer()
        {
            // Stopping before starting restarts the countdown, so a running timer gets a fresh 10
            // seconds.
            _timer.Stop();
            _timer.Start();
        }

        public void StopTimer()
        {
            _timer.Stop();
        }

        public void AddKey(DeviceConnection.KimaldiKey key)
        {
            string name = key.ToString();
            // Only key names that start with Num count as digits; any other key is ignored here.
            if (!name.StartsWith("Num"))
            {
                return;
            }
            string text;
            lock (_lock)
            {
                if (!_listening || !UsesKeypad())
                {
                    return;
                }
                if (_readingPassword)
                {
                    // The digit is the rest of the name after the Num prefix; unlike the user
                    // number, the password has no length cap.
                    _password += name.Substring(3);
                    text = PasswordPrompt + new string('*', _password.Length);
                }
                else
                {
                    if (_userNumber.Length < MaxUserNumberDigits)
                    {
                        _userNumber += name.Substring(3);
                    }
                    text = NumberPrompt + _userNumber;
                }
            }
            // The LCD write runs after the lock is released, so device I/O never holds up the
            // timer handler.
            _device.WriteToLCD(0, 0, text);
        }

        public void EnterCommand()
        {
            KeyboardInfoEventArgs result = null;
            lock (_lock)
            {
                if (!_listening || !UsesKeypad())
                {
                    return;
                }
                if (!_readingPassword)
                {
                    // Enter with no digits typed is ignored, and the stage does not advance.
                    if (_userNumber.Length == 0)
                    {
                        return;
                    }
                    _readingPassword = true;
                }
                else
                {
                    // In password-only mode no number was typed, so -1 is reported; the password
                    // may be empty.
                    int userNumber = IsPasswordOnly ? -1 : Convert.ToInt32(_userNumber);
                    result = new KeyboardInfoEventArgs(_device.IdDevice, _device.IdDevice, userNumber, _password);
                    ClearEntry();
                    _readingPassword = IsPasswordOnly;
                }
            }
            // A null result means only the number stage just ended: the password prompt is shown
            // and no event is raised.
            if (result == null)
            {
                _device.WriteToLCD(0, 0, PasswordPrompt);
                return;
            }
            StopTimer();
            AccessUtils.AccessUtils.Log.Debug("Keyboard entry on device " + result.IdDevice + ", user number " + result.UserNumber);
            // The event is raised outside the lock, so handlers run without holding it.
            if (OnResultKeyboard != null)
            {
                OnResultKeyboard(this, result);
            }
        }

        public void ResetInfoListen()
        {
            lock (_lock)
            {
                ClearEntry();
                _readingPassword = IsPasswordOnly;
            }
        }

        public void WriteToLCDDefaultMessage()
        {
            _device.WriteToLCD(0, 0, DefaultLCDMessage);
        }

        private bool UsesKeypad()
        {
            return AutType == AutenticationType.Password || IsPasswordOnly;
        }

        private void ClearEntry()
        {
            _userNumber = string.Empty;
            _password = string.Empty;
            _readingPassword = false;
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
                // In password-only mode an armed collector counts as unfinished even when nothing
                // is typed; in Password mode only typed digits or the password stage count, so an
                // idle keypad keeps its display.
                bool unfinished = _listening && (IsPasswordOnly || _readingPassword || _userNumber.Length > 0);
                if (!unfinished)
                {
                    return;
                }
                ClearEntry();
                _readingPassword = IsPasswordOnly;
                if (IsPasswordOnly)
                {
                    // the card read before the password is no longer valid
                    _listening = false;
                }
            }
            AccessUtils.AccessUtils.Log.Debug("Keyboard entry timed out on device " + _device.IdDevice);
            WriteToLCDDefaultMessage();
        }
    }
}
