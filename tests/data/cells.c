/* A support plug-in of the stdc kind for the loading tests (built by the test with gcc): a window
   holding the cells "a" and "b", as the dotnet test plug-in (SupportPlugin.cs). */
#include <stdio.h>
#include <string.h>

const char *GetRootElementId(void *hWnd) { return "root"; }

const char *GetElementChildren(void *hWnd, const char *id)
{
    return strcmp(id, "root") == 0 ? "{\"children\":[\"a\",\"b\"]}" : "{\"children\":[]}";
}

const char *GetElementNodeName(void *hWnd, const char *id)
{
    static char name[64];
    snprintf(name, sizeof name, "{\"name\":\"cell %s\"}", id);
    return name;
}

int IsSameElement(void *hWnd, const char *id1, const char *id2) { return strcmp(id1, id2) == 0; }
