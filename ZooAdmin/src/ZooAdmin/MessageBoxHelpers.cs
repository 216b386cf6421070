/*
 * Wraps Eto's MessageBox.Show with fixed button and icon pairs and returns the button the user
 * chose as a DialogResult. Every dialog is titled with ZooServiceSettings.AppName.
 */
using Eto.Forms;
using ZooCommon;

namespace ZooAdmin
{
    internal  class MessageBoxHelpers
    {
        /// <summary>
        /// Read once when the class is first used, so all four helpers share this one caption.
        /// </summary>
        static readonly string g_caption = ZooServiceSettings.AppName;
        public static DialogResult ShowOkCancelQuestion( Control owner, string text)
        {
            return MessageBox.Show(owner, text, g_caption ,MessageBoxButtons.OKCancel, MessageBoxType.Question);
        }

        public static DialogResult ShowOkError(Control owner, string text)
        {
            return MessageBox.Show(owner, text, g_caption ,MessageBoxButtons.OK, MessageBoxType.Error);
        }
        public static DialogResult ShowOkInformation(Control owner, string text)
        {
            return MessageBox.Show(owner,text, g_caption ,MessageBoxButtons.OK, MessageBoxType.Information);
        }

        public static DialogResult ShowYesNoInformation( Control owner, string text)
        {
            return MessageBox.Show(owner, text, g_caption, MessageBoxButtons.YesNo, MessageBoxType.Information);
        }
    }
}
