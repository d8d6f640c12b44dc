/* Stand-in for the script host's BotScript.dll, engine side: the script is never stopped, and a
   plain engine serves /Engine connections. It answers each message with what it received
   ("received: <message>"); a message "push <text>" is also pushed back through the connection's
   callback first, as the engine does for output it makes on its own. */
#include <stdlib.h>
#include <string.h>
#include <stdio.h>

int IsStop(void) { return 0; }

typedef int (*send_func)(unsigned connection, const char *message, int length);

#define MAX_CONNECTIONS 64
static struct { unsigned id; send_func send; } connections[MAX_CONNECTIONS];

void OnConnect(unsigned id, send_func send)
{
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (!connections[i].send) { connections[i].id = id; connections[i].send = send; return; }
}

void OnDisconnect(unsigned id)
{
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (connections[i].send && connections[i].id == id) connections[i].send = NULL;
}

char *OnMessage(unsigned id, const char *message, unsigned length)
{
    if (length > 5 && strncmp(message, "push ", 5) == 0)
        for (int i = 0; i < MAX_CONNECTIONS; i++)
            if (connections[i].send && connections[i].id == id) connections[i].send(id, message + 5, (int)length - 5);
    char *answer = malloc(length + 16);
    memcpy(answer, "received: ", 10);
    memcpy(answer + 10, message, length);
    answer[10 + length] = 0;
    return answer;
}

void OnMessageFinished(char *answer) { free(answer); }
