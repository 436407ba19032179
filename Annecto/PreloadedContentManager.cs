/*
 * Content manager that can serve assets from an in-memory map of byte arrays keyed by full .xnb
 * path instead of reading them from disk. OpenStream reads from disk until UsePreloadedContent is
 * turned on; after that, each asset must already be in the map or the load throws. Preload
 * resolves an asset's full path and adds its time to TimerPreload.
 */
#region Using Directives
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

using Microsoft.Xna.Framework.Content;
using DaldeDex;
#endregion

namespace Annecto
{
    class PreloadedContentManager : ContentManager
    {
        Dictionary<string, byte[]> m_Assets;

        public Stopwatch TimerPreload;
        public Stopwatch TimerOpen;
        public Stopwatch TimerRead;

        public PreloadedContentManager(System.IServiceProvider provider, string rootDirectory)
            : base(provider, rootDirectory)
        {
            m_Assets = new Dictionary<string, byte[]>();
            UsePreloadedContent = false;

            TimerPreload = new Stopwatch();
            TimerOpen = new Stopwatch();
            TimerRead = new Stopwatch();
        }

        public void Preload(string assetName)
        {
            TimerPreload.Start();

            var path = Path.Combine(RootDirectory, assetName + ".xnb");
            path = Path.GetFullPath(path);

            TimerPreload.Stop();
        }

        public bool UsePreloadedContent
        { get; set; }

        /// <summary>
        /// Switches preloading off before clearing, so later loads go back to disk instead of
        /// throwing.
        /// </summary>
        public void ClearPreloadedContent()
        {
            UsePreloadedContent = false;
            m_Assets.Clear();
        }

        protected override Stream OpenStream(string assetName)
        {
            if (UsePreloadedContent)
            {
                // Built exactly as in Preload so the keys match; the asset Textures/Foo under root
                // Content becomes the absolute path of Content/Textures/Foo.xnb.
                var path = Path.Combine(RootDirectory, assetName + ".xnb");
                path = Path.GetFullPath(path);

                if (m_Assets.ContainsKey(path))
                {
                    // Each call gets a new read-only stream over the stored bytes.
                    return new MemoryStream(m_Assets[path], false);
                }
                else
                    throw new ContentLoadException("'" + assetName + "' was not preloaded.");
            }
            else
            {
                return base.OpenStream(assetName);
            }
        }
    }
}
