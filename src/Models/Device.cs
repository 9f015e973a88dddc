using System;
using System.Windows;
#if WINDOWS
using System.Windows.Media;
#endif
using MobileDeviceManager.Services;

namespace MobileDeviceManager.Models
{
    public class Device
    {
        public int Id { get; set; }

        public string DeviceId { get; set; } = string.Empty;

        public string AndroidId { get; set; } = string.Empty;

        public string InstallId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string Nickname { get; set; } = string.Empty;
        public int UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public int ObjectId { get; set; }
        public string ObjectName { get; set; } = string.Empty;
        public string ObjectIdsJson { get; set; } = string.Empty;
        public string UserIdsJson { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public DateTime FirstSeen { get; set; } = DateTime.Now;
        public DateTime? ValidUntil { get; set; }
        public DateTime? LastValidity { get; set; }
        public DateTime? LastSeen { get; set; }
        public DateTime? LastOfflineSyncAt { get; set; }
        public string Notes { get; set; } = string.Empty;
        public string ApiToken { get; set; } = string.Empty;
        public string LastAppName { get; set; } = string.Empty;
        public int? LastAppVersionCode { get; set; }
        public string LastAppVersionName { get; set; } = string.Empty;
        public string LastClientConnectionMode { get; set; } = string.Empty;
        public bool RevokedByPlatform { get; set; }
        public string PackageCode { get; set; } = string.Empty;
        public long PackageId { get; set; }

        /// <summary>
        /// Package membership needs both a positive id and a non-blank code; a code without an id,
        /// or an id without a code, counts as not in a package.
        /// </summary>
        public bool IsInPackage =>
            PackageId > 0 && !string.IsNullOrWhiteSpace(PackageCode);

        public string LastAppNameDisplay =>
            string.IsNullOrWhiteSpace(LastAppName) ? "-" : LastAppName.Trim();

        public string LicenseSource { get; set; } = string.Empty;

        /// <summary>
        /// Offline FastSale is detected by the normalized app name plus an explicit "offline"
        /// connection mode, both compared case-insensitively.
        /// </summary>
        private bool IsFastSaleExplicitOffline =>
            string.Equals(DeviceLicenseRules.NormalizeAppName(LastAppName), "FastSale", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(LastClientConnectionMode, "offline", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Това е реалният "последно". За FastSale офлайн използваме офлайн синхронизацията,
        /// а не статус/чек времената, които могат да минават корекно без да сочат телефона.
        /// </summary>
        public DateTime? LastSeenDisplay =>
            IsFastSaleExplicitOffline && LastOfflineSyncAt.HasValue ? LastOfflineSyncAt : LastSeen;

        /// <summary>
        /// Order matters: revocation wins over everything, then the online grace period (only when
        /// the date itself is no longer valid), then API access, then expiry by date; anything else
        /// is inactive.
        /// </summary>
        public string StatusText
        {
            get
            {
                string baseStatus;
                if (RevokedByPlatform)
                    baseStatus = "🔀 Друг мениджър";
                else if (DeviceLicenseRules.IsInOnlineGracePeriod(ValidUntil) &&
                         DeviceLicenseRules.IsManagerOnlineMode() &&
                         !DeviceLicenseRules.IsLicenseDateValid(ValidUntil))
                    baseStatus = "⏳ Гратис";
                else if (DeviceLicenseRules.AllowsDeviceApiAccess(this))
                    baseStatus = IsFastSaleExplicitOffline ? "✅ Активен - Офлайн" : "✅ Активен";
                else if (ValidUntil.HasValue && ValidUntil.Value.Date < DateTime.Now.Date)
                    baseStatus = "❌ Изтекъл";
                else
                    baseStatus = "⚠️ Неактивен";

                // The package marker is appended to whichever status was chosen, e.g. "✅ Активен ·
                // Пакет".
                return IsInPackage ? $"{baseStatus} · Пакет" : baseStatus;
            }
        }

        public string ValidUntilText =>
            ValidUntil.HasValue
                ? ValidUntil.Value.ToString("dd.MM.yyyy")
                : "Без лиценз";

        /// <summary>
        /// Compares dates only, so a licence ending today is still valid for the whole day; a null
        /// ValidUntil is never valid.
        /// </summary>
        public bool IsLicenseValid =>
                IsActive &&
                ValidUntil.HasValue &&
                ValidUntil.Value.Date >= DateTime.Now.Date;

#if WINDOWS
        public Brush ValidUntilColor
        {
            get
            {
                if (!ValidUntil.HasValue)
                    return Brushes.Gray;

                // Uses the full timestamp, not the date, so a licence ending at midnight today
                // already shows negative days and turns red earlier than IsLicenseValid or
                // StatusText would call it expired.
                var daysLeft = (ValidUntil.Value - DateTime.Now).TotalDays;

                if (daysLeft < 0) return Brushes.Red;
                // Thresholds: under 0 red, 0 to 7 days orange-red, up to 30 amber, above that
                // green; e.g. 7.5 days left gives amber.
                if (daysLeft <= 7) return Brushes.OrangeRed;
                if (daysLeft <= 30) return new SolidColorBrush(Color.FromRgb(180, 120, 0)); // Amber
                return Brushes.Green;
            }
        }
#endif

        public string ValidUntilWeight
        {
            get
            {
                if (!ValidUntil.HasValue)
                    return "Normal";

                var daysLeft = (ValidUntil.Value - DateTime.Now).TotalDays;
                // Uses the same 30-day threshold as the amber colour, so every non-green date,
                // including expired ones, is bold.
                return daysLeft <= 30 ? "Bold" : "Normal";
            }
        }
    }
}
