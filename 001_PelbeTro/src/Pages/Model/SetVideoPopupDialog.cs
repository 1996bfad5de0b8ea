/*
 * Page that keeps the UserLoginInfo passed to its constructor as a read-only property.
 */
using PelbeTro.Models;
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages.Model
{
    public class SetVideoPopupDialog : Page
    {
        public UserLoginInfo LoginInfo { get; }

        public SetVideoPopupDialog(UserLoginInfo loginInfo)
        {
            LoginInfo = loginInfo;
        }
    }
}
