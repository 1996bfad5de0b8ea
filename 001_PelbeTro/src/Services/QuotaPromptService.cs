/*
 * Tells the user that the day's AI quota is used up and offers the membership page. The question
 * goes through DesktopUi's confirm dialog; a yes routes the host window to "membership". A prompt
 * that can't be shown changes nothing for the caller, which has already decided to refuse.
 */
using PelbeTro.Core;

namespace PelbeTro.Services
{
    public static class QuotaPromptService
    {
        public static async Task ShowQuotaExhaustedAsync(string reason, string benefit)
        {
            try
            {
                if (await DesktopUi.DisplayConfirmAsync(reason, benefit + "\n是否前往开通会员？").ConfigureAwait(false))
                {
                    await DesktopUi.GoToAsync("membership").ConfigureAwait(false);
                }
            }
            catch
            {
                // 弹窗失败不影响额度门控的结果
            }
        }
    }
}
