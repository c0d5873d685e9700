/* Stand-in for the Windows configuration manager (cfgmgr32.dll), a host API that Mono lacks.
   DalviDex-Setup (001 SetupCoordination.CurrentReason) asks it whether device installations are
   pending before it changes anything. This machine runs no Windows device installer, so none is
   ever pending: the wait ends at once with 0 (nothing pending). Built as libcfgmgr32.so beside the
   setup program, where Mono looks for "cfgmgr32.dll". */
unsigned int CMP_WaitNoPendingInstallEvents(unsigned int timeout)
{
    (void)timeout;
    return 0;
}
