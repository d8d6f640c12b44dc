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

/* The element calls of BrowserIEObject: with no Internet Explorer, no element is found (a null
   BSTR), and the actions do nothing. */
void *ElementRectFromPoint(void) { return 0; }
void *ElementCacheIdFromPoint(void) { return 0; }
void *ElementCacheIdFromSelector(void) { return 0; }
void *GetElementSelector(void) { return 0; }
void *GetRootElementId(void) { return 0; }
void *GetElementParentId(void) { return 0; }
void *GetElementItems(void) { return 0; }
void *GetElementSelectedItems(void) { return 0; }
void *GetElementTextInfo(void) { return 0; }
void *GetElementValue(void) { return 0; }
void *GetElementChildren(void) { return 0; }
void *GetRectangleFromElem(void) { return 0; }
void *GetElementAttribute(void) { return 0; }
void *GetElementCss(void) { return 0; }
void *InjectAndRunJs(void) { return 0; }
void *GetElementDocumentInfo(void) { return 0; }
void *GetElementNodeName(void) { return 0; }
void *GetElementAttributeMap(void) { return 0; }
void *RebuildSelector(void) { return 0; }
void ClickElement(void) { }
void SetElementChecked(void) { }
void SetElementFocus(void) { }
void SetElementSelectedItems(void) { }
void SetElementValue(void) { }
void SetElementAttribute(void) { }
