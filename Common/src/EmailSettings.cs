/*
 * Holds e-mail notification settings and converts them to and from one line of thirteen
 * semicolon-separated fields. The string constructor reads the fields in a fixed order and can
 * decrypt the final password field with Windows DPAPI for the current user. GetStringSettings
 * writes them in that same order and can encrypt the password the same way. A string therefore
 * only round-trips when the crypt flag on output matches the crypted flag on input.
 */
using System;
using System.Text;
using System.Security.Cryptography;


namespace Common
{
	public class EmailSettings
    {
        /// <summary>
        /// Example: for "7;ab;..." the first separator is at index 1, so Substring(0, 1) gives "7"
        /// and the next search starts at 2; the following separator at 4 gives Substring(2, 2),
        /// which is "ab".
        /// </summary>
        public EmailSettings(string settingsString, bool crypted = true)
        {
            //Формат входной строки:
            //SettingsId;EmailRecipientName;EmailSendOnStart;EmailSendEveryNMinutes;EmailNMinutesIntervalId;EmailSendOnFinish;EmailUseSmtp;EmailSmtpServer;EmailPort;EmailSender;EmailAuthRequired;EmailAuthLogin;EmailAuthPassword

            int startPosition = 0;
            
            // When no further ';' exists, IndexOf returns -1 and Substring gets a negative length,
            // throwing ArgumentOutOfRangeException; so input needs at least twelve separators.
            int separatorPosition = settingsString.IndexOf(';', startPosition);
            // Non-numeric text here or in any later number field throws FormatException.
            SettingsId = int.Parse(settingsString.Substring(startPosition, separatorPosition - startPosition));
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"
            
            separatorPosition = settingsString.IndexOf(';', startPosition);
            // Text fields before the password cannot contain ';' themselves; one that did would
            // shift every later field.
            EmailRecipientName = settingsString.Substring(startPosition, separatorPosition - startPosition);
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"
            
            separatorPosition = settingsString.IndexOf(';', startPosition);
            EmailSendOnStart = short.Parse(settingsString.Substring(startPosition, separatorPosition - startPosition));
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"

            separatorPosition = settingsString.IndexOf(';', startPosition);
            EmailSendEveryNMinutes = short.Parse(settingsString.Substring(startPosition, separatorPosition - startPosition));
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"

            separatorPosition = settingsString.IndexOf(';', startPosition);
            EmailNMinutesIntervalId = short.Parse(settingsString.Substring(startPosition, separatorPosition - startPosition));
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"

            separatorPosition = settingsString.IndexOf(';', startPosition);
            EmailSendOnFinish = short.Parse(settingsString.Substring(startPosition, separatorPosition - startPosition));
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"

            separatorPosition = settingsString.IndexOf(';', startPosition);
            EmailUseSmtp = short.Parse(settingsString.Substring(startPosition, separatorPosition - startPosition));
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"

            separatorPosition = settingsString.IndexOf(';', startPosition);
            EmailSmtpServer = settingsString.Substring(startPosition, separatorPosition - startPosition);
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"

            separatorPosition = settingsString.IndexOf(';', startPosition);
            EmailPort = int.Parse(settingsString.Substring(startPosition, separatorPosition - startPosition));
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"

            separatorPosition = settingsString.IndexOf(';', startPosition);
            EmailSender = settingsString.Substring(startPosition, separatorPosition - startPosition);
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"

            separatorPosition = settingsString.IndexOf(';', startPosition);
            EmailAuthRequired = short.Parse(settingsString.Substring(startPosition, separatorPosition - startPosition));
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"

            separatorPosition = settingsString.IndexOf(';', startPosition);
            EmailAuthLogin = settingsString.Substring(startPosition, separatorPosition - startPosition);
            startPosition = separatorPosition + 1;  // +1 чтобы пропустить знак ";"

            // The password is everything after the twelfth separator, so it may itself contain
            // ';'.
            EmailAuthPassword = settingsString.Substring(startPosition);

            if (crypted)
            {
	            // Text that is not valid Base64 throws FormatException.
	            byte[] dataToDecrypt = Convert.FromBase64String(EmailAuthPassword);
                
                // CurrentUser scope means only the same Windows user can decrypt this; otherwise
                // CryptographicException is thrown.
                byte[] data = ProtectedData.Unprotect(dataToDecrypt, null, DataProtectionScope.CurrentUser);

                // Decoded as UTF-16, matching the encoding used by GetStringSettings before
                // encryption.
                this.EmailAuthPassword = Encoding.Unicode.GetString(data);
            }
        }

        /// <summary>
        /// Stores the values unchecked, and the password is held in plain text.
        /// </summary>
        public EmailSettings(int settingsId, string emailRecipientName, short emailSendOnStart, short emailSendEveryNMinutes,
            short emailNMinutesIntervalId, short emailSendOnFinish, short emailUseSmtp, string emailSmtpServer, 
            int emailPort, string emailSender, short emailAuthRequired, string emailAuthLogin, string emailAuthPassword)
        {
            this.SettingsId = settingsId;
            this.EmailRecipientName = emailRecipientName;
            this.EmailSendOnStart = emailSendOnStart;
            this.EmailSendEveryNMinutes = emailSendEveryNMinutes;
            this.EmailNMinutesIntervalId = emailNMinutesIntervalId;
            this.EmailSendOnFinish = emailSendOnFinish;
            this.EmailUseSmtp = emailUseSmtp;
            this.EmailSmtpServer = emailSmtpServer;
            this.EmailPort = emailPort;
            this.EmailSender = emailSender;
            this.EmailAuthRequired = emailAuthRequired;
            this.EmailAuthLogin = emailAuthLogin;
            this.EmailAuthPassword = emailAuthPassword;
        }

        public string GetStringSettings(bool crypt = true)
        {
            // With crypt set, a null password makes Encoding.GetBytes throw ArgumentNullException.
            string strPsw = this.EmailAuthPassword;
            if (crypt)
            {
	            byte[] dataToEncrypt = Encoding.Unicode.GetBytes(strPsw);
                // Uses no extra entropy, which matches the null passed to Unprotect in the parsing
                // constructor.
                byte[] encryptedData = ProtectedData.Protect(dataToEncrypt, null, DataProtectionScope.CurrentUser);
                strPsw = Convert.ToBase64String(encryptedData);
            }

            // The field order must match the parse order in the string constructor; null strings
            // are written as empty fields.
            return String.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10};{11};{12}", this.SettingsId, this.EmailRecipientName, this.EmailSendOnStart, this.EmailSendEveryNMinutes, this.EmailNMinutesIntervalId,
                this.EmailSendOnFinish, this.EmailUseSmtp, this.EmailSmtpServer, this.EmailPort, this.EmailSender, this.EmailAuthRequired, this.EmailAuthLogin, strPsw);
        }

        public int SettingsId { get; set; }
        public string EmailRecipientName { get; set; }
        public short EmailSendOnStart { get; set; }
        public short EmailSendEveryNMinutes { get; set; }
        public short EmailNMinutesIntervalId { get; set; }
        public short EmailSendOnFinish { get; set; }
        public short EmailUseSmtp { get; set; }
        public string EmailSmtpServer { get; set; }
        public int EmailPort { get; set; }
        public string EmailSender { get; set; }
        public short EmailAuthRequired { get; set; }
        public string EmailAuthLogin { get; set; }
        public string EmailAuthPassword { get; set; }
    }
}
