namespace MobileDeviceManager
{
    /// <summary>
    /// Паролата за „Редакция на менюта“: пази се само SHA-256 hex (малки букви) в
    /// AppSettings.EditMenuPasswordSha256Hex. Празен хеш = без парола.
    /// </summary>
    public static class EditMenuPasswordProtection
    {
        /// <summary>Lowercase hex SHA-256 of the UTF-8 bytes of the password.</summary>
        public static string ComputeSha256Hex(string password)
            => Services.LabelTemplateStore.ComputeSha256(password ?? "");

        /// <summary>
        /// An empty stored hash means no password is set, so anything passes (MainWindow does not
        /// even ask then). A hash typed by hand in upper case still matches.
        /// </summary>
        public static bool Verify(string password, string? storedSha256Hex)
        {
            if (string.IsNullOrWhiteSpace(storedSha256Hex))
                return true;
            return string.Equals(ComputeSha256Hex(password), storedSha256Hex.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
