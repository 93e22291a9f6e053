namespace SWModules
{
    /// <summary>
    /// The console's $EXIT command moves the current state from TEST to TEST_EXIT.
    /// </summary>
    public enum CPFStates
    {
        TEST,
        TEST_EXIT
    }
}
