using System.Collections.Generic;

namespace WpfGui
{
    /// <summary>A recognition box on the screenshot, in screen pixels, and the boxes it is linked to.</summary>
    public class CVObject
    {
        public int x;
        public int y;
        public int width;
        public int height;
        public List<int> link_index = new List<int>();
    }
}
