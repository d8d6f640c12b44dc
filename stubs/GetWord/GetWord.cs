// Stand-in for GetWord, the screen word-capture component (native GetWord*.dll hooks that read the
// word under the cursor; Windows only). It captures no word here, so the recorder's text record
// keeps the control's own text.
namespace ServerPlugins
{
    class GetWord
    {
        public static readonly GetWord Instance = new GetWord();

        private bool _started;

        public void Startup() { _started = true; }

        public void Shutdown() { _started = false; }

        /// <summary>The word last captured while started: none here.</summary>
        public string Text => _started ? "" : null;
    }
}
