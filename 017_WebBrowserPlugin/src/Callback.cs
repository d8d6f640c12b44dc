/*
 * Pairs a string key with an EventHandler in public, writable fields that the constructor sets.
 */
using System;

namespace WebBrowserPlugin
{
    class Callback
    {
        public string key;
        public EventHandler handler;
        public Callback(string key, EventHandler handler)
        {
            this.key = key;
            this.handler = handler;
        }

    }
}
