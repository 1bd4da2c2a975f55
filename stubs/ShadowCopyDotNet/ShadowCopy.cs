// STAND-IN: the Volume Shadow Copy wrapper that the cloner uses. Volume Shadow Copy is part of
// the Windows host, which these machines do not have. This takes no snapshot: the shadow root
// is the volume's own root, so a clone reads the live volume.
using System;
using System.IO;

namespace ShadowCopyDotNet
{
    public class ShadowCopy : IDisposable
    {
        readonly string _volume;

        public ShadowCopy(string volume)
        {
            _volume = volume;
        }

        /// <summary>The root of the snapshot, ending in a separator; null until Create.</summary>
        public string ShadowRoot { get; private set; }

        public void StartService()
        {
        }

        public void Create()
        {
            ShadowRoot = _volume.EndsWith("\\") || _volume.EndsWith("/") ? _volume : _volume + Path.DirectorySeparatorChar;
        }

        public void Dispose()
        {
            ShadowRoot = null;
        }
    }
}
