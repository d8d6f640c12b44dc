/* Stand-in for the script host's BotScript.dll, engine side: the script is never stopped. */
int IsStop(void) { return 0; }
