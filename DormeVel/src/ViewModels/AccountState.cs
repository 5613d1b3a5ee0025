/*
 * Account connection states, ordered from SignedOut through WaitingForApproval to SignedIn.
 */
namespace DormeVel.ViewModels;

public enum AccountState { SignedOut, Checking, Connecting, WaitingForApproval, SignedIn }
