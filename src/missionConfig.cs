namespace SWModules
{
    public static class missionConfig
    {
        // above 5, the buoyancy engine logs every bellows position it reads
        public static int verbosityLevel = 0;
    }
}
