/*
 * Reads a ban status reply and turns it into a notice for the user. The wrapper takes its error
 * text from either msg or message. GetDisplayMessage builds the notice from the ban fields and
 * fills blanks with fixed defaults.
 */
using Newtonsoft.Json;

namespace PelbeTro.Models
{
    public class UserBanStatusResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; } = string.Empty;

        [JsonProperty("message")]
        public string? Message
        {
            get => Msg;
            // Writes only while Msg is blank, so msg wins in either JSON order. If message comes
            // first it fills Msg, and a later msg overwrites it, even a blank one. The getter
            // returns Msg, so serializing writes the same text under both names.
            set
            {
                if (string.IsNullOrWhiteSpace(Msg))
                    Msg = value!;
            }
        }

        [JsonProperty("data")]
        public UserBanStatusModel? Data { get; set; }
    }

    public class UserBanStatusModel
    {
        [JsonProperty("userId")]
        public string UserId { get; set; } = string.Empty;

        [JsonProperty("isBanned")]
        public bool IsBanned { get; set; }

        [JsonProperty("banType")]
        public string BanType { get; set; } = string.Empty;

        [JsonProperty("banTypeText")]
        public string BanTypeText { get; set; } = string.Empty;

        [JsonProperty("banReason")]
        public string BanReason { get; set; } = string.Empty;

        [JsonProperty("banStartTime")]
        public string BanStartTime { get; set; } = string.Empty;

        [JsonProperty("banEndTime")]
        public string BanEndTime { get; set; } = string.Empty;

        [JsonProperty("isPermanent")]
        public bool IsPermanent { get; set; }

        [JsonProperty("remainingSeconds")]
        public long RemainingSeconds { get; set; }

        [JsonProperty("banRecordId")]
        public string BanRecordId { get; set; } = string.Empty;

        /// <summary>
        /// Checks in priority order. Not banned gives empty text. Permanent wins over any end time.
        /// Next comes a stated end time, then remaining seconds, then a notice with no time at all.
        /// A blank featureName, type text or reason is replaced by a fixed default.
        /// </summary>
        public string GetDisplayMessage(string featureName = "")
        {
            if (!IsBanned)
                return string.Empty;

            string safeFeatureName = string.IsNullOrWhiteSpace(featureName) ? "相关互动" : featureName;
            string safeBanTypeText = string.IsNullOrWhiteSpace(BanTypeText) ? "账号限制" : BanTypeText;
            string safeBanReason = string.IsNullOrWhiteSpace(BanReason) ? "违反平台社区规范" : BanReason;

            if (IsPermanent)
            {
                return $"你的账号已被永久限制，暂时无法使用{safeFeatureName}功能。限制类型：{safeBanTypeText}，原因：{safeBanReason}。";
            }

            // BanEndTime is shown exactly as sent, without parsing, and it takes precedence over
            // RemainingSeconds when both are set.
            if (!string.IsNullOrWhiteSpace(BanEndTime))
            {
                return $"你的账号当前被限制，暂时无法使用{safeFeatureName}功能。限制类型：{safeBanTypeText}，原因：{safeBanReason}，预计解除时间：{BanEndTime}。";
            }

            if (RemainingSeconds > 0)
            {
                return $"你的账号当前被限制，暂时无法使用{safeFeatureName}功能。限制类型：{safeBanTypeText}，原因：{safeBanReason}，剩余限制时间：{FormatRemainingTime(RemainingSeconds)}。";
            }

            return $"你的账号当前被限制，暂时无法使用{safeFeatureName}功能。限制类型：{safeBanTypeText}，原因：{safeBanReason}。";
        }

        /// <summary>
        /// Keeps the two largest units and drops smaller ones. 90061 seconds gives 1天1小时, 3725
        /// gives 1小时2分钟, 125 gives 2分钟 and 45 gives 45秒. Zero or less gives the unknown label, but
        /// GetDisplayMessage only passes positive values.
        /// </summary>
        private static string FormatRemainingTime(long seconds)
        {
            if (seconds <= 0)
                return "未知";

            long days = seconds / 86400;
            long hours = (seconds % 86400) / 3600;
            // seconds % 3600 already excludes whole days, because a day is a whole number of
            // hours.
            long minutes = (seconds % 3600) / 60;

            if (days > 0)
                return $"{days}天{hours}小时";

            if (hours > 0)
                return $"{hours}小时{minutes}分钟";

            if (minutes > 0)
                return $"{minutes}分钟";

            return $"{seconds}秒";
        }
    }
}
