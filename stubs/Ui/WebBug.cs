// Stand-in for the marketing and ad service client (WebBug): no manifest is ever served, so there are no action or tab items, and share actions are only logged.
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

using log4net;

namespace RBM
{
    public static class WebBug
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(WebBug));

        static readonly Dictionary<string, WebAction> _actionItems = new Dictionary<string, WebAction>();
        static readonly Dictionary<string, WebTabItem> _tabItems = new Dictionary<string, WebTabItem>();

        /// <summary>
        /// How a tab header places its badge image against its text.
        /// </summary>
        public enum TextRelation
        {
            Overlay,
            ImageLeftOfText,
            ImageRightOfText,
            ImageAboveText,
            ImageBelowText
        }

        public class WebAction
        {
            public string Title { get; set; }
            public string Url { get; set; }
        }

        public class WebTabItem
        {
            public DateTime LastUpdated { get; set; }
            public string Url { get; set; }
        }

        public class WebImage
        {
            public BitmapImage Image { get; set; }
            public TextRelation TextRelation { get; set; }
        }

        /// <summary>
        /// Always false: there is no service to fetch a manifest from.
        /// </summary>
        public static bool HasManifest
        {
            get { return false; }
        }

        /// <summary>
        /// Actions by id (such as "ratethis"); always empty.
        /// </summary>
        public static Dictionary<string, WebAction> ActionItems
        {
            get { return _actionItems; }
        }

        /// <summary>
        /// Extra main-window tabs by name; always empty.
        /// </summary>
        public static Dictionary<string, WebTabItem> TabItems
        {
            get { return _tabItems; }
        }

        public static void Initialize()
        {
            Log.Debug("WebBug: no manifest service; nothing to load.");
        }

        public static void LoadManifestData()
        {
        }

        /// <summary>
        /// No images are served: the result has no image.
        /// </summary>
        public static WebImage GetImage(string name)
        {
            return new WebImage() { TextRelation = TextRelation.Overlay };
        }

        public static void PerformShareAction(string action)
        {
            Log.InfoFormat("WebBug: share action '{0}' requested.", action);
        }

        public static void SendShareCounts()
        {
            Log.Debug("WebBug: share counts not sent (no service).");
        }
    }
}
