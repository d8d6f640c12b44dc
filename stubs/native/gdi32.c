/* Stand-in for gdi32's BitBlt, which libgdiplus does not have: the stand-in desktop has no pixels,
   so the destination is left as it is. */
int BitBlt(void *dest, int x, int y, int w, int h, void *src, int xs, int ys, unsigned rop) { return 1; }
