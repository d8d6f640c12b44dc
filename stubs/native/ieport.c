/* Stand-in for ieport.dll, the host's native MSAA/Internet Explorer helper: Internet Explorer is not
   here, so every call answers "not handled" (non-zero) and the code's own managed fallback does the work. */
int AAElementFromPointStub(void) { return 1; }
int AAElementGetIdStub(void) { return 1; }
int AAElementFindByIdStub(void) { return 1; }
int AAElementAreEqualStub(void) { return 1; }
int AAElementGetAllItemsStub(void) { return 1; }
int AAElementSelectItemsStub(void) { return 1; }
int AAElementGetText2Stub(void) { return 1; }
int AAElementFindById1Stub(void) { return 1; }
int AAElementGetIndexStub(void) { return 1; }
