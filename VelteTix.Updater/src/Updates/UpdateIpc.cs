/*
 * Declares four immutable data records: a sequence-and-hash pair, a status snapshot with a
 * deadline, a role-and-session pair, and a job record that nests an array of the role-and-session
 * pairs. Each record is written in positional style by hand. A constructor copies every parameter
 * into an init-only property of the same name, and a Deconstruct method returns them in the same
 * order, so tuple-style deconstruction and positional patterns work. No constructor checks its
 * arguments, so nulls pass straight through. Being records, they compare by value and can be
 * copied with with-expressions.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace VelteTix.Updates;

/// <summary>
/// Default construction gives Sequence 0 and a null PayloadSha256. Equality compares both, so two
/// values with the same Sequence but different PayloadSha256 strings are unequal, and the string
/// comparison is ordinal.
/// </summary>
internal sealed record UpdateHighWater
{
    public UpdateHighWater(long Sequence = 0, string? PayloadSha256 = null)
    {
        this.Sequence = Sequence;
        this.PayloadSha256 = PayloadSha256;
    }

    public long Sequence { get; init; }
    public string? PayloadSha256 { get; init; }

    /// <summary>
    /// Allows `var (seq, sha) = highWater;`, with seq and sha taken in constructor order.
    /// </summary>
    public void Deconstruct(out long Sequence, out string? PayloadSha256)
    {
        Sequence = this.Sequence;
        PayloadSha256 = this.PayloadSha256;
    }
}

internal sealed record UpdateStatus
{
    /// <summary>
    /// DeadlineUtc is a DateTimeOffset, so record equality compares it as an instant: 12:00+00:00
    /// and 14:00+02:00 count as equal deadlines.
    /// </summary>
    public UpdateStatus(int Schema, string State, string Version, DateTimeOffset DeadlineUtc, string Message)
    {
        this.Schema = Schema;
        this.State = State;
        this.Version = Version;
        this.DeadlineUtc = DeadlineUtc;
        this.Message = Message;
    }

    public int Schema { get; init; }
    public string State { get; init; }
    public string Version { get; init; }
    public DateTimeOffset DeadlineUtc { get; init; }
    public string Message { get; init; }

    public void Deconstruct(out int Schema, out string State, out string Version, out DateTimeOffset DeadlineUtc, out string Message)
    {
        Schema = this.Schema;
        State = this.State;
        Version = this.Version;
        DeadlineUtc = this.DeadlineUtc;
        Message = this.Message;
    }
}

internal sealed record UpdateUiSession
{
    public UpdateUiSession(string Role, int Session)
    {
        this.Role = Role;
        this.Session = Session;
    }

    public string Role { get; init; }
    public int Session { get; init; }

    public void Deconstruct(out string Role, out int Session)
    {
        Role = this.Role;
        Session = this.Session;
    }
}

internal sealed record UpdateJob
{
    /// <summary>
    /// Only the first five parameters are required. The rest default to 0, null or false, so a new
    /// job starts with WorkerPid 0, InstallerPid 0, Attempts 0, no NextAttemptUtc and
    /// InstallerResumePending false.
    /// </summary>
    public UpdateJob(
        int Schema,
        string Id,
        DateTimeOffset CreatedUtc,
        string[] Roles,
        string WorkerSha256,
        int WorkerPid = 0,
        DateTimeOffset? WorkerStartedUtc = null,
        int InstallerPid = 0,
        DateTimeOffset? InstallerStartedUtc = null,
        int Attempts = 0,
        DateTimeOffset? NextAttemptUtc = null,
        bool Interrupted = false,
        UpdateUiSession[]? PreviousUi = null,
        uint InstallerPrimaryThreadId = 0,
        bool InstallerResumePending = false)
    {
        this.Schema = Schema;
        this.Id = Id;
        this.CreatedUtc = CreatedUtc;
        this.Roles = Roles;
        this.WorkerSha256 = WorkerSha256;
        this.WorkerPid = WorkerPid;
        this.WorkerStartedUtc = WorkerStartedUtc;
        this.InstallerPid = InstallerPid;
        this.InstallerStartedUtc = InstallerStartedUtc;
        this.Attempts = Attempts;
        this.NextAttemptUtc = NextAttemptUtc;
        this.Interrupted = Interrupted;
        this.PreviousUi = PreviousUi;
        this.InstallerPrimaryThreadId = InstallerPrimaryThreadId;
        this.InstallerResumePending = InstallerResumePending;
    }

    public int Schema { get; init; }
    public string Id { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    /// <summary>
    /// Roles and PreviousUi are arrays, so record equality compares them by reference. Two jobs
    /// whose role lists are identical but held in separate arrays are unequal, and a
    /// with-expression copy shares the same array instance as its source.
    /// </summary>
    public string[] Roles { get; init; }
    public string WorkerSha256 { get; init; }
    public int WorkerPid { get; init; }
    public DateTimeOffset? WorkerStartedUtc { get; init; }
    public int InstallerPid { get; init; }
    public DateTimeOffset? InstallerStartedUtc { get; init; }
    public int Attempts { get; init; }
    public DateTimeOffset? NextAttemptUtc { get; init; }
    public bool Interrupted { get; init; }
    public UpdateUiSession[]? PreviousUi { get; init; }
    public uint InstallerPrimaryThreadId { get; init; }
    public bool InstallerResumePending { get; init; }

    /// <summary>
    /// Outputs all fifteen values in constructor order. Adding a property means updating the
    /// constructor, the property list and this method together, so that positional deconstruction
    /// stays aligned.
    /// </summary>
    public void Deconstruct(
        out int Schema,
        out string Id,
        out DateTimeOffset CreatedUtc,
        out string[] Roles,
        out string WorkerSha256,
        out int WorkerPid,
        out DateTimeOffset? WorkerStartedUtc,
        out int InstallerPid,
        out DateTimeOffset? InstallerStartedUtc,
        out int Attempts,
        out DateTimeOffset? NextAttemptUtc,
        out bool Interrupted,
        out UpdateUiSession[]? PreviousUi,
        out uint InstallerPrimaryThreadId,
        out bool InstallerResumePending)
    {
        Schema = this.Schema;
        Id = this.Id;
        CreatedUtc = this.CreatedUtc;
        Roles = this.Roles;
        WorkerSha256 = this.WorkerSha256;
        WorkerPid = this.WorkerPid;
        WorkerStartedUtc = this.WorkerStartedUtc;
        InstallerPid = this.InstallerPid;
        InstallerStartedUtc = this.InstallerStartedUtc;
        Attempts = this.Attempts;
        NextAttemptUtc = this.NextAttemptUtc;
        Interrupted = this.Interrupted;
        PreviousUi = this.PreviousUi;
        InstallerPrimaryThreadId = this.InstallerPrimaryThreadId;
        InstallerResumePending = this.InstallerResumePending;
    }
}
