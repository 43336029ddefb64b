/*
 * Lists the four states an attempt can be in, from Running to Failed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanromex;

public enum AttemptOutcome
{
    Running,
    Done,
    NeverBegan,
    Failed,
}
