/* Stand-in for the one kernel32 entry that Program.Main calls, for running under Mono on Linux.
   Mono looks kernel32 up in its own process, where LD_PRELOAD puts this library. The process
   already writes to the terminal that started it, so attaching succeeds at once. */
int AttachConsole(unsigned int processId)
{
    (void)processId;
    return 1;
}
