/*
 * Maps membership product, error and status replies from JSON and works out the text a product
 * card shows. Raw server fields on MembershipProduct feed computed, JSON-ignored properties. Price
 * and discount text come from CurrentPrice and OriginalPrice. Benefit lines come from DetailInfo,
 * with Description as the fallback. The derived properties are recomputed on every read and kept
 * in no cache, so changing a raw field changes them at once, but none of them raises a change
 * notification.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace PelbeTro.Models
{
    public class MembershipProduct
    {
        /// <summary>
        /// Backs IsSelected. The setter raises no change event, so a bound view only sees a new
        /// value when it reads the property again.
        /// </summary>
        private bool _isSelected;

        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("categoryId")]
        public long CategoryId { get; set; }

        [JsonProperty("productCode")]
        public string ProductCode { get; set; } = string.Empty;

        [JsonProperty("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonProperty("description")]
        public string Description { get; set; } = string.Empty;

        [JsonProperty("detailInfo")]
        public string DetailInfo { get; set; } = string.Empty;

        [JsonProperty("currentPrice")]
        public decimal CurrentPrice { get; set; }

        [JsonProperty("originalPrice")]
        public decimal OriginalPrice { get; set; }

        [JsonProperty("coverImage")]
        public string CoverImage { get; set; } = string.Empty;

        /// <summary>
        /// Kept as the raw integer the server sends. IsRecommend treats only 1 as true, so any
        /// other value, 2 included, reads as not recommended.
        /// </summary>
        [JsonProperty("isRecommend")]
        public int IsRecommendValue { get; set; }

        [JsonProperty("sortOrder")]
        public int SortOrder { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("pointsReward")]
        public int PointsReward { get; set; }

        [JsonProperty("videoDurationReward")]
        public int VideoDurationReward { get; set; }

        [JsonProperty("createTime")]
        public string CreateTime { get; set; } = string.Empty;

        [JsonProperty("updateTime")]
        public string UpdateTime { get; set; } = string.Empty;

        [JsonIgnore]
        public bool HasPointsReward => PointsReward > 0;

        [JsonIgnore]
        public bool HasVideoDurationReward => VideoDurationReward > 0;

        [JsonIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set => _isSelected = value;
        }

        [JsonIgnore]
        public bool IsRecommend => IsRecommendValue == 1;

        /// <summary>
        /// A discount needs a positive original price and a current price from zero up to, but
        /// below, it. For example, 30 against 50 is a discount, while 50 against 50, or any price
        /// with OriginalPrice 0, is not.
        /// </summary>
        [JsonIgnore]
        public bool HasDiscount => OriginalPrice > 0 && CurrentPrice >= 0 && CurrentPrice < OriginalPrice;

        /// <summary>
        /// Shows the current price when discounted, else the original price if it is positive, else
        /// the current price. For example, CurrentPrice 68 with OriginalPrice 0 shows ¥68, and
        /// CurrentPrice 60 with OriginalPrice 50 shows ¥50 because 60 is not below 50.
        /// </summary>
        [JsonIgnore]
        public string CurrentPriceText => FormatPrice(HasDiscount ? CurrentPrice : (OriginalPrice > 0 ? OriginalPrice : CurrentPrice));

        /// <summary>
        /// Empty unless discounted; otherwise the original price follows a fixed label.
        /// </summary>
        [JsonIgnore]
        public string OriginalPriceText => HasDiscount ? $"原价 {FormatPrice(OriginalPrice)}" : string.Empty;

        [JsonIgnore]
        public string DiscountText
        {
            get
            {
                if (!HasDiscount || OriginalPrice <= 0)
                {
                    return string.Empty;
                }

                // The ratio is scaled to tenths, the usual Chinese discount notation: 30 / 50 * 10
                // = 6 shows 6折, and 33 / 50 * 10 = 6.6 shows 6.6折. A result under 1, such as 4 /
                // 50 * 10 = 0.8, shows the fixed special-offer label instead.
                var discount = CurrentPrice / OriginalPrice * 10m;
                return discount < 1 ? "限时特惠" : $"{discount:0.#}折";
            }
        }

        [JsonIgnore]
        public bool HasDiscountText => !string.IsNullOrWhiteSpace(DiscountText);

        /// <summary>
        /// Reading this runs a full DetailInfo parse each time.
        /// </summary>
        [JsonIgnore]
        public bool HasBenefits => BenefitItems.Count > 0;

        [JsonIgnore]
        public IReadOnlyList<string> BenefitItems
        {
            get
            {
                // Parsed details win. Description is only a single-entry fallback, and a blank
                // Description gives an empty list.
                var details = ParseDetailInfo();
                if (details.Count > 0)
                {
                    return details;
                }

                return string.IsNullOrWhiteSpace(Description)
                    ? System.Array.Empty<string>()
                    : new[] { Description.Trim() };
            }
        }

        /// <summary>
        /// Tries JSON first, then plain-text splitting, and every path keeps at most four non-blank
        /// entries. A JSON array keeps its string values, trimmed. A JSON object gives each
        /// property's string value, or the property name when the value is not a string; for
        /// example {"HD":true,"tip":"Ad free"} gives HD and Ad free.
        /// </summary>
        private IReadOnlyList<string> ParseDetailInfo()
        {
            if (string.IsNullOrWhiteSpace(DetailInfo))
            {
                return System.Array.Empty<string>();
            }

            try
            {
                // Text that is not valid JSON, such as a, b, throws a JsonException
                // (JsonReaderException derives from it) and drops to the split below. A parse that
                // yields a scalar, such as a bare number, also falls through to it.
                var token = Newtonsoft.Json.Linq.JToken.Parse(DetailInfo);
                if (token is Newtonsoft.Json.Linq.JArray array)
                {
                    return array
                        .OfType<Newtonsoft.Json.Linq.JValue>()
                        .Select(value => (string?)value)
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Select(value => value!.Trim())
                        .Take(4)
                        .ToList();
                }

                if (token is Newtonsoft.Json.Linq.JObject obj)
                {
                    return obj
                        .Properties()
                        .Select(property => property.Value.Type == Newtonsoft.Json.Linq.JTokenType.String
                            ? property.Value.ToString()
                            : property.Name)
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Take(4)
                        .ToList();
                }
            }
            catch (JsonException)
            {
            }

            // Splits on ASCII and full-width commas and semicolons and on newlines. For example,
            // HD，No ads; Cloud gives HD, No ads and Cloud.
            return DetailInfo
                .Split(new[] { ',', '，', ';', '；', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Take(4)
                .ToList();
        }

        private static string FormatPrice(decimal price)
        {
            // Whole amounts drop the decimals and other amounts show two: 68 gives ¥68 and 68.5
            // gives ¥68.50. The price % 1 test is exact because decimal stores the fraction
            // exactly.
            return price % 1 == 0 ? $"¥{price:0}" : $"¥{price:0.00}";
        }
    }

    /// <summary>
    /// Reads only the msg field of an error reply; Newtonsoft ignores the other fields by default.
    /// </summary>
    public class MembershipApiError
    {
        [JsonProperty("msg")]
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Times stay as raw strings and are never parsed. IsVip and IsExpired are taken as sent, with
    /// no check that they agree.
    /// </summary>
    public sealed class MembershipStatusModel
    {
        [JsonProperty("isVip")]
        public bool IsVip { get; set; }

        [JsonProperty("startTime")]
        public string? StartTime { get; set; }

        [JsonProperty("endTime")]
        public string? EndTime { get; set; }

        [JsonProperty("isExpired")]
        public bool IsExpired { get; set; }

        [JsonProperty("msg")]
        public string? Message { get; set; }
    }
}
