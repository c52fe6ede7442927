/*
 * Names three UI screen states: loading, welcome and failed print.
 */
namespace ZalreFen.State
{
    public enum UiStatus
    {
        LOADING,
        WELCOME,
        PRINT_FAILED
    }
}
