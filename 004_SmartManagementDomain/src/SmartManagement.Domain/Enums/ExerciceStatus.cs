/*
 * Has two states; Open is 0, so it is the default value.
 */
namespace SmartManagement.Domain.Enums;

public enum ExerciceStatus
{
    Open,
    Closed
}
