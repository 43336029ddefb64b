/*
 * Lets a Refusal travel as an exception; catchers read it from Reason.
 */
using System;
namespace Lanromex;
public sealed class RefusedException(Refusal reason): Exception
{
    public Refusal Reason { get; } = reason;
}
