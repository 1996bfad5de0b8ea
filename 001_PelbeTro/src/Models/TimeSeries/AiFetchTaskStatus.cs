/*
 * Lists the lifecycle states of an AI fetch task, with Pending as default.
 */
namespace PelbeTro.Models.TimeSeries;

public enum AiFetchTaskStatus
{
    Pending,
    Running,
    Paused,
    Completed,
    Failed
}
