using System.Diagnostics.CodeAnalysis;

namespace Lanromex;

/// The present rules on what resolution lets this user name and on each changing command.
internal static class PathRules
{
    /// Reason for refusing, or null if it holds. A move sets its destination; the rest of the commands have none.
    public static Refusal? Check(Command command, SharePath path, string? to,
        Allowlist allowlist, Func<SharePath, SharePath?> trashPath, out SharePath? destination)
    {
        // Assigned first so every early refusal leaves no destination to act on.
        destination = null;

        // Trash is read-only back to us: reading it, searching it, seeing it in a listing.
        // It is restorable only as what it is: an item. We do not skip it as name.
        // Hence, hide from clients; a move may name it in full, which is how it restores.
        if (TrashFolder.Holds(path) && (command != Command.Move || path.Segments.Count == 1))
        {
            // Reached for any command inside trash except a move of something below the trash
            // folder; a path of one segment, the trash folder itself, is never moved.
            return Refusal.InTrash;
        }

        // Reads stop here. They may name a share root or an unwritable share, and their paths are
        // never tested for loggability.
        if (!command.Changes())
        {
            return null;
        }

        // A changing command still goes through the config: a share may be served read-only on purpose.
        // IsWritable only says where write is allowed; every rule below it stays in force.
        if (!allowlist.IsWritable(path))
        {
            return Refusal.ShareNotWritable;
        }

        // A share's root cannot itself be deleted or moved; that would take the share away.
        if (path.IsRoot)
        {
            return Refusal.ShareRoot;
        }

        // Mkdir leaves the destination null, so only its own path is tested below.
        var refusal = command switch
        {
            Command.Move => Move(path, to, allowlist, out destination),
            Command.Delete => Trash(path, trashPath, out destination),
            _ => null,
        };
        if (refusal is not null)
        {
            return refusal;
        }

        // Neither the item nor where it lands may carry a line break: that is not in a name,
        // so the log must not depend on a name not having one. An item too long to record whole is
        // likewise refused, here rather than changed and belatedly not written out. The trash name
        // goes through the same rule as any other, before anything is renamed.
        var recordable = AuditText.RecordsWhole(path.ToString())
            && (destination is null || AuditText.RecordsWhole(destination.ToString()));
        return recordable ? null : Refusal.PathNotLoggable;
    }

    /// Where the item is moved to, refused if it cannot be taken somewhere without losing it.
    private static Refusal? Trash(SharePath path, Func<SharePath, SharePath?> trashPath, out SharePath? destination)
    {
        // A null from the delegate means no trash name could be made, so the delete is refused
        // before any trash name is used.
        destination = trashPath(path);
        return destination is null ? Refusal.TrashNameTooLong : null;
    }

    private static Refusal? Move(SharePath path, string? to, Allowlist allowlist, out SharePath? destination)
    {
        destination = null;
        if (!SharePath.TryParse(to, out var parsed))
        {
            return Refusal.PathMalformed;
        }

        var resolved = allowlist.Resolve(parsed);

        // Not offered at all: no share, not even readable, so there is nothing to move it into.
        if (resolved is null || !resolved.Root.Equals(path.Root))
        {
            // Comparing roots keeps a move inside the share of the item being moved.
            return Refusal.OtherShare;
        }

        // Naming the root puts it in the share's place, and a share root cannot be moved at all.
        if (resolved.IsRoot)
        {
            return Refusal.ShareRoot;
        }

        // Never into trash, and never into the one thing it cannot hold: itself — whole, or a part.
        if (TrashFolder.Holds(resolved))
        {
            return Refusal.InTrash;
        }

        // The separator is appended so that a sibling sharing a prefix still passes. With the item
        // at Docs, Docs\Sub is refused and Docs2 is not.
        if (resolved.Equals(path) || resolved.ToString().StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return Refusal.IntoItself;
        }

        destination = resolved;
        return null;
    }
}
