/*
 * Enumerates the operations a request can name and the reasons a request can be refused. The
 * refusals cover the token, malformed requests and paths, share and account checks, logon and
 * group membership, trash handling, and the Cmis URL, action, form field, query and authorization
 * rules.
 */
namespace Lanromex;

public enum Command
{
    List,
    Find,
    Read,
    Search,
    Move,
    Mkdir,
    Delete,
    Cmis,
}

public enum Refusal
{
    TokenInvalid,
    RequestMalformed,
    PathMalformed,
    ShareNotAllowed,
    AccountUnknown,
    AccountDisabled,
    AccountNotDelegable,
    AccountPrivileged,
    AccountWithoutUpn,
    UpnMismatch,
    LogonRefused,
    SidMismatch,
    AccountProtected,
    NotInAccessGroup,
    AccessDenied,
    ShareNotWritable,
    ShareRoot,
    OtherShare,
    IntoItself,
    InTrash,
    TrashMissing,
    TrashListable,
    TrashNameTooLong,
    PathNotLoggable,
    NameTakenUnseen,
    UrlMalformed,
    CmisActionGiven,
    DmsNotAllowed,
    ActionNotAllowed,
    DmsNotWritable,
    FormFieldNotAllowed,
    QueryNotAllowed,
    AuthorizationNotAllowed,
    AuthorizationMissing,
}
