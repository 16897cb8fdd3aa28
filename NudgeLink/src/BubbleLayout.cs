/*
 * Lays out a chat transcript top to bottom. Each message gets a bubble rectangle plus body,
 * thumbnail, attachment-button and footer rectangles inside it. A date header entry is inserted
 * before the message whenever the local calendar day changes. Text sizing comes from the caller's
 * measure function, which maps text and a maximum width to a size. Every pixel constant is
 * multiplied by scale. ScrollGeometry clamps scroll offsets and sizes a scrollbar thumb from a
 * content height such as the one Build returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace NudgeLink {
    /// <summary>
    /// A header entry has only Date and Bounds set, and Message is null. A message entry has
    /// Message, Meta and all the rectangles.
    /// </summary>
    internal class BubblePlacement {
        public ChatMessage Message;
        public string Date, Meta;
        public Rectangle Bounds, Body, Footer, AttachmentAction, Thumbnail;
    }

    internal static class BubbleLayout {
        /// <summary>
        /// Shows the local time as HH:mm. For outgoing messages, two spaces and the delivery label
        /// are appended.
        /// </summary>
        public static string Metadata(ChatMessage m) { return m.Time.ToLocalTime().ToString("HH:mm") + (m.Outgoing ? "  " + DeliveryLabels.Text(m.State) : string.Empty); }

        public static List<BubblePlacement> Build(ChatMessage[] messages, int width, float scale, Func<string,int,Size> measure, out int height) {
            List<BubblePlacement> result = new List<BubblePlacement>();
            int pad = (int)(14 * scale), bubblePad = (int)(11 * scale), gap = (int)(10 * scale), footer = (int)(17 * scale), y = pad;
            // Width 500 at scale 1 gives content 472 and bubbleMax 377. Neither value falls below
            // 60.
            DateTime day = DateTime.MinValue; int content = Math.Max(60, width - pad * 2), bubbleMax = Math.Max(60, Math.Min(content, (int)(content * 0.80)));
            foreach (ChatMessage m in messages) {
                DateTime local = m.Time.ToLocalTime().Date;
                // Because day starts at MinValue, the first message always gets a header. Today's
                // date gets a fixed label; any other day shows as day, month and year.
                if (local != day) { day = local; string label = local == DateTime.Today ? "Σήμερα" : local.ToString("dd MMM yyyy"); result.Add(new BubblePlacement { Date = label, Bounds = new Rectangle(pad, y, content, (int)(26 * scale)) }); y += (int)(34 * scale); }
                string meta = Metadata(m);
                Size text = measure(m.DisplayText ?? string.Empty, Math.Max(30, bubbleMax - bubblePad * 2));
                Size stamp = measure(meta, Math.Max(30, bubbleMax - bubblePad * 2));
                // The width is the wider of the text and the stamp plus padding, at least
                // min(100*scale, bubbleMax) and at most bubbleMax. Text 40 wide at scale 1 gives
                // 62, which is raised to 100.
                int bw = Math.Min(bubbleMax, Math.Max(Math.Min((int)(100 * scale), bubbleMax), Math.Max(text.Width, stamp.Width) + bubblePad * 2));
                if (ImageAttachments.IsImage(m)) bw = Math.Max(bw, Math.Min(bubbleMax, (int)(264 * scale)));
                // The text is measured again at the final width, because wrapping at the narrower
                // width can change its height.
                text = measure(m.DisplayText ?? string.Empty, Math.Max(30, bw - bubblePad * 2));
                int attachmentHeight = string.IsNullOrEmpty(m.FileName) ? 0 : (int)(29 * scale);
                int thumbnailHeight = ImageAttachments.IsImage(m) ? (int)(150 * scale) : 0;
                // The height stacks the thumbnail, a body of at least 20*scale, top and bottom
                // padding, the footer, a 4*scale spacer and the attachment row.
                int bh = thumbnailHeight + Math.Max((int)(20 * scale), text.Height) + bubblePad * 2 + footer + (int)(4 * scale) + attachmentHeight;
                int x = m.Outgoing ? width - pad - bw : pad;
                result.Add(new BubblePlacement {
                    Message = m, Meta = meta, Bounds = new Rectangle(x, y, bw, bh),
                    Body = new Rectangle(x + bubblePad, y + bubblePad, bw - bubblePad * 2, Math.Max((int)(20 * scale), text.Height)),
                    Thumbnail = thumbnailHeight == 0 ? Rectangle.Empty : new Rectangle(x + bubblePad, y + bubblePad + Math.Max((int)(20 * scale), text.Height), bw - bubblePad * 2, thumbnailHeight - (int)(8 * scale)),
                    AttachmentAction = attachmentHeight == 0 ? Rectangle.Empty : new Rectangle(x + bubblePad, y + bubblePad + Math.Max((int)(20 * scale), text.Height) + thumbnailHeight + (int)(6 * scale), Math.Min(bw - bubblePad * 2, (int)(90 * scale)), (int)(23 * scale)),
                    Footer = new Rectangle(x + bubblePad, y + bh - bubblePad - footer, bw - bubblePad * 2, footer)
                });
                y += bh + gap;
            }
            // The total height includes the last bubble's trailing gap plus the bottom padding.
            height = y + pad;
            return result;
        }
    }

    internal static class ScrollGeometry {
        /// <summary>
        /// Limits value to the range 0 to content minus viewport, or to 0 when the content fits.
        /// For content 1000, viewport 400 and value 700, the result is 600.
        /// </summary>
        public static int Clamp(int value, int content, int viewport) { return Math.Max(0, Math.Min(value, Math.Max(0, content - viewport))); }
        public static Rectangle Thumb(Rectangle track, int content, int viewport, int offset) {
            if (content <= viewport || track.Height <= 0) return Rectangle.Empty;
            // The thumb size is proportional to viewport/content, with a minimum of 28 and a
            // maximum of the track height. Long arithmetic avoids overflow. A 400 track with
            // viewport 400 and content 1600 gives a thumb of 100.
            int height = Math.Min(track.Height, Math.Max(28, (int)((long)track.Height * viewport / content))), travel = track.Height - height;
            // Continuing that example, travel is 300. Offset 600 of a possible 1200 puts the thumb
            // 150 below the track top.
            int y = track.Y + (int)((long)travel * Clamp(offset, content, viewport) / Math.Max(1, content - viewport));
            return new Rectangle(track.X, y, track.Width, height);
        }
    }
}
