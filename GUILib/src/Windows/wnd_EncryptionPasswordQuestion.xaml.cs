/*
 * A WPF dialog that asks for a volume's password or recovery key and reports whether the user
 * chose to unlock. It is its own data context, so bindings read VolumeName, PasswordHint,
 * CancelButtonText and IsUnlockEnabled from this object. Input events copy the typed text into
 * private fields and recompute IsUnlockEnabled. The Unlock button or Return sets DialogResult to
 * true and closes, after which the caller reads UserPassword and RecoveryKey.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GUILib.Annotations;

namespace GUILib.Windows
{
    public partial class wnd_EncryptionPasswordQuestion : INotifyPropertyChanged
    {
        private readonly string __VolumeName;
        private readonly string __PasswordHint;

        private string __UserPassword = "";
        private string __RecoveryKey = "";

        private bool __IsUnlockEnabled;

        public wnd_EncryptionPasswordQuestion(Window owner, string volumeName, string passwordHint, bool proposeSkip)
        {
            InitializeComponent();
            Owner = owner;
            DataContext = this; //Data binding

            __VolumeName = volumeName;
            __PasswordHint = passwordHint;
            // proposeSkip picks which of two localized captions the cancel button shows; the
            // property has no setter, so the caption is fixed once built.
            CancelButtonText = proposeSkip ? Common.Str.Get("wnd_EncryptionPasswordQuestion-Button-6") : Common.Str.Get("wnd_EncryptionPasswordQuestion-Button-5");

            // The fields are assigned after DataContext was set, so these notifications make the
            // bindings re-read them.
            OnPropertyChanged(nameof(VolumeName));
            OnPropertyChanged(nameof(PasswordHint));

            UsserPasswordInput.Focus();
            Keyboard.Focus(UsserPasswordInput);
        }

        [System.ComponentModel.Bindable(true)]
        public string VolumeName { get { return __VolumeName; } }
        [System.ComponentModel.Bindable(true)]
        public string PasswordHint { get { return __PasswordHint; } }
        public string UserPassword => __UserPassword;
        public string RecoveryKey => __RecoveryKey;
        [System.ComponentModel.Bindable(true)]
        public string CancelButtonText { get; }

        [System.ComponentModel.Bindable(true)]
        public bool IsUnlockEnabled
        {
            get { return __IsUnlockEnabled; }
            set
            {
                __IsUnlockEnabled = value;
                OnPropertyChanged();
            }
        }

        private void SetResultAndClose()
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Either input alone is enough: an empty password with a recovery key of "abc" still
        /// enables Unlock.
        /// </summary>
        private void UpdateUnlockButtonState() => IsUnlockEnabled = !string.IsNullOrEmpty(UserPassword) || !string.IsNullOrEmpty(RecoveryKey);

        private void UnlockClick(object sender, RoutedEventArgs e) => SetResultAndClose();

        private void OnPasswordChanged(object sender, RoutedEventArgs routedEventArgs)
        {
            __UserPassword = UsserPasswordInput.Password;

            UpdateUnlockButtonState();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Keys a child control has already handled are left alone.
            if (e.Handled)
                return;

            // Return submits only while Unlock is enabled, so an empty form cannot be submitted
            // from the keyboard.
            if (e.Key == Key.Return && IsUnlockEnabled)
            {
                e.Handled = true;
                SetResultAndClose();
            }
        }

        private void RecoveryKeyInput_OnTyped(object sender, string e)
        {
            // The string argument replaces the stored key outright rather than being appended.
            __RecoveryKey = e;
            UpdateUnlockButtonState();
        }

        private void RecoveryKey_OnCleared(object sender, System.EventArgs e)
        {
            // Resetting to empty lets Unlock turn off again when the password is also empty.
            __RecoveryKey = "";
            UpdateUnlockButtonState();
        }
    }
}
