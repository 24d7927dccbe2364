/*
 * Lists the two outcomes, Accept and Deny, that a parsed ACL rule can take.
 */
namespace Melmera.Cli;

internal enum ParsedAclAction
{
    Accept,
    Deny
}
