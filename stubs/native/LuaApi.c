/* Stand-in for the script host's LuaApi.dll: GetString finds no localized text (an empty string),
   so the callers' own default texts show. */
const char *GetString(const char *path) { return ""; }
