/* Stand-in for oleacc's ObjectFromLresult: no window here hands out a COM object (E_FAIL). */
int ObjectFromLresult(void *lresult, void *riid, int wparam, void **object) { return (int)0x80004005; }
