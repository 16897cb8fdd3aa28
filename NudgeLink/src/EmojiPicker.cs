/*
 * Drop-down that shows a fixed grid of emoji buttons, raises Picked with the chosen emoji's text
 * and then closes itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NudgeLink
{
    internal class EmojiPicker : ToolStripDropDown
    {
        public event Action<string> Picked;
        public EmojiPicker()
        {
            BackColor = Theme.Panel;
            Padding = new Padding(6); DropShadowEnabled = false;
            var grid = new FlowLayoutPanel { BackColor = Theme.Panel, Size = new Size(288, 180), Margin = Padding.Empty, Padding = Padding.Empty, WrapContents = true };
            // Two entries end in U+FE0F, the variation selector that asks for emoji presentation,
            // so each of them is a two-code-point string.
            var emojis = new[] { "😀","😄","😊","😉","😂","😅","😎","🤔","👍","👎","👌","🙏","🙌","💪","👀","❤\uFE0F","🔥","✅","❌","🎉","🚀","💡","📦","🔔","⏰","📌","⚡","🛠\uFE0F","📁","📷","🙂","😢" };
            foreach (var emoji in emojis)
            {
                // Each button's handler gets its own copy of the emoji.
                string chosen = emoji;
                var item = new NLButton { Text = emoji, Quiet = true, Font = new Font("Segoe UI Emoji", 14), Size = new Size(36, 42), Margin = Padding.Empty, AccessibleName = emoji };
                // The handler is read into a local first, so a subscriber removed between the
                // check and the call cannot lead to a null call.
                item.Click += (_, __) => { var picked = Picked; if (picked != null) picked(chosen); Close(); };
                grid.Controls.Add(item);
            }
            // The panel is hosted as a single item at its fixed size, because the drop-down holds
            // only ToolStrip items. Eight 36-pixel buttons fill the 288 width, and 32 emojis make
            // 4 rows of 42, which gives 168 and fits the 180 height.
            var host = new ToolStripControlHost(grid) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = grid.Size };
            Items.Add(host);
        }
    }
}
