/*
 * Builds the admin's outgoing commands and queries: each method puts its arguments into a payload
 * object, wraps it with NetworkMessage.Create under one MessageType and passes it to Send. No
 * method here returns data, so the Task covers only the send, and any reply from the server has to
 * be handled elsewhere. Sequences passed in are turned into lists or arrays while the call runs,
 * so each payload holds fixed values. Text commands for a client PC ride on SendMessage with a
 * "__CMD__" prefix rather than on their own message types. Screen share, voice chat and file
 * transfer each have a start call with a relay flag, a stop call and a call that sends data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;
using Newtonsoft.Json;

namespace Rennetor.Admin.Services;

public partial class AdminService
{
    #region Computer
    /// <summary>
    /// playerCount defaults to 0 and is sent as given; nothing here checks that source and target
    /// are different or valid computers.
    /// </summary>
    public Task MoveSessionAsync(int src, int tgt, int playerCount = 0) => Send(NetworkMessage.Create(MessageType.MoveSession, new{SourceNumber=src,TargetNumber=tgt,PlayerCount=playerCount}));
    /// <summary>
    /// Carries the new count for a computer whose session already runs; nothing here checks its
    /// range.
    /// </summary>
    public Task ChangePlayerCountAsync(int number, int newPlayerCount) => Send(NetworkMessage.Create(MessageType.ChangePlayerCount, new{ComputerNumber=number,NewPlayerCount=newPlayerCount}));
    /// <summary>
    /// Lock, reserve and out-of-order each come as a set-and-clear pair with its own message type,
    /// all sending only the computer number.
    /// </summary>
    public Task LockComputerAsync(int n)=>Send(NetworkMessage.Create(MessageType.LockComputer,new{ComputerNumber=n}));
    public Task UnlockComputerAsync(int n)=>Send(NetworkMessage.Create(MessageType.UnlockComputer,new{ComputerNumber=n}));
    public Task ReserveComputerAsync(int n)=>Send(NetworkMessage.Create(MessageType.ReserveComputer,new{ComputerNumber=n}));
    public Task UnreserveComputerAsync(int n)=>Send(NetworkMessage.Create(MessageType.UnreserveComputer,new{ComputerNumber=n}));
    public Task MarkOutOfOrderAsync(int n)=>Send(NetworkMessage.Create(MessageType.MarkOutOfOrder,new{ComputerNumber=n}));
    public Task UnmarkOutOfOrderAsync(int n)=>Send(NetworkMessage.Create(MessageType.UnmarkOutOfOrder,new{ComputerNumber=n}));
    /// <summary>
    /// The text goes out unchanged, so a message that starts with "__CMD__" is read as a command,
    /// as the SendCommandAsync summary warns.
    /// </summary>
    public Task SendMessageAsync(int n,string text)=>Send(NetworkMessage.Create(MessageType.SendMessage,new{ComputerNumber=n,Message=text}));
    /// <summary>
    /// A warning uses the same SendMessage type as a plain message and differs only in the
    /// "__CMD__WARN::" prefix; for text "Closing soon" the Message becomes "__CMD__WARN::Closing
    /// soon".
    /// </summary>
    public Task SendWarningAsync(int n,string text)=>Send(NetworkMessage.Create(MessageType.SendMessage,new{ComputerNumber=n,Message="__CMD__WARN::"+text}));
    /// <summary>
    /// Raw commands share SendMessage and differ only by the "__CMD__" prefix, so any plain
    /// message text that starts with that prefix is read as a command too.
    /// </summary>
    public Task SendCommandAsync(int n,string cmd)=>Send(NetworkMessage.Create(MessageType.SendMessage,new{ComputerNumber=n,Message="__CMD__"+cmd}));
    /// <summary>
    /// The app list is serialized to JSON with Newtonsoft and appended after
    /// "__CMD__VERIFYINSTALL::", so the whole list travels inside one message string; an empty list
    /// gives "__CMD__VERIFYINSTALL::[]".
    /// </summary>
    public Task SendVerifyInstallationsAsync(int n,System.Collections.Generic.IEnumerable<object> apps)
        => Send(NetworkMessage.Create(MessageType.SendMessage,new{ComputerNumber=n,Message="__CMD__VERIFYINSTALL::"+JsonConvert.SerializeObject(apps)}));

    /// <summary>
    /// Delivers an admin's response to a client-initiated booking request.
    /// </summary>
    public Task SendClientBookingDecisionAsync(int requestId, bool approved, string adminNote = null)
        => Send(NetworkMessage.Create(MessageType.ClientBookingDecision,
            new { RequestId = requestId, Approved = approved, AdminNote = adminNote }));
    /// <summary>
    /// ToList enumerates numbers once, before Send runs; a null sequence makes ToList throw
    /// ArgumentNullException and nothing is sent. Action and Text go as plain strings and are not
    /// checked here.
    /// </summary>
    public Task BatchComputerCommandAsync(IEnumerable<int> numbers,string action,string text="")
        => Send(NetworkMessage.Create(MessageType.BatchComputerCommand,new{ComputerNumbers=numbers.ToList(),Action=action,Text=text}));
    /// <summary>
    /// Starts one prepaid session of the given minutes on each listed computer; the payment method
    /// may be null and bypassGuestDebt defaults to false.
    /// </summary>
    public Task BatchStartPrepaidSessionAsync(IEnumerable<int> numbers,int minutes,int playerCount=1,int? paymentMethodId=null,bool bypassGuestDebt=false)
        => Send(NetworkMessage.Create(MessageType.BatchStartPrepaidSession,new{ComputerNumbers=numbers.ToList(),Minutes=minutes,PlayerCount=playerCount,PaymentMethodId=paymentMethodId,BypassGuestDebt=bypassGuestDebt}));
    /// <summary>
    /// Like the prepaid batch but with no minutes or payment method, since the time is billed
    /// afterwards.
    /// </summary>
    public Task BatchStartPostpaidSessionAsync(IEnumerable<int> numbers,int playerCount=1,bool bypassGuestDebt=false)
        => Send(NetworkMessage.Create(MessageType.BatchStartPostpaidSession,new{ComputerNumbers=numbers.ToList(),PlayerCount=playerCount,BypassGuestDebt=bypassGuestDebt}));
    #endregion

    #region User / Members
    /// <summary>
    /// The username and computer number go unchecked.
    /// </summary>
    public Task AdminLoginUserAsync(int n, string username)
        => Send(NetworkMessage.Create(MessageType.AdminLoginUser,
            new { ComputerNumber = n, Username = username }));
    /// <summary>
    /// The password and the other fields go in the payload as given; birthDate is a string, not a
    /// DateTime, and userGroupId defaults to 0.
    /// </summary>
    public Task AddMemberAsync(string username,string password,string fullName,string phone,decimal balance,int userGroupId=0,bool firstLoginOnly=false,string birthDate=null)
        => Send(NetworkMessage.Create(MessageType.AddMember,new{Username=username,Password=password,FullName=fullName,Phone=phone,Balance=balance,UserGroupId=userGroupId,FirstLoginOnly=firstLoginOnly,BirthDate=birthDate}));
    public Task DeleteMemberAsync(int memberId)
        => Send(NetworkMessage.Create(MessageType.DeleteMember,new{MemberId=memberId}));
    /// <summary>
    /// The whole Member object is the payload, not an anonymous wrapper, so every member field it
    /// serializes reaches the server.
    /// </summary>
    public Task UpdateMemberAsync(Member m)
        => Send(NetworkMessage.Create(MessageType.UpdateMember,m));
    /// <summary>
    /// Add and withdraw both name a payment method; withdraw also carries an optional reason that
    /// defaults to an empty string.
    /// </summary>
    public Task AddBalanceAsync(int mId,decimal amount,int paymentMethodId)
        => Send(NetworkMessage.Create(MessageType.AddBalance,new{MemberId=mId,Amount=amount,PaymentMethodId=paymentMethodId}));
    public Task WithdrawBalanceAsync(int mId,decimal amount,int paymentMethodId,string reason="")
        => Send(NetworkMessage.Create(MessageType.WithdrawBalance,new{MemberId=mId,Amount=amount,PaymentMethodId=paymentMethodId,Reason=reason}));
    /// <summary>
    /// Unlike add and withdraw, this takes no payment method, only an offset and a reason, and no
    /// sign check is made on the offset.
    /// </summary>
    public Task AdjustMemberBalanceAsync(int mId,decimal offset,string reason)
        => Send(NetworkMessage.Create(MessageType.AdjustMemberBalance,new{MemberId=mId,Offset=offset,Reason=reason}));

    /// <summary>
    /// The "o" format writes a round-trip ISO 8601 string that keeps DateTime.Kind: a UTC value
    /// ends in "Z", a local one ends in its offset and an unspecified one has no suffix, so mixed
    /// kinds can shift the range the server reads.
    /// </summary>
    public Task GetFinancialReportAsync(DateTime from, DateTime to, bool usePaidVoidDate = true)
        => Send(NetworkMessage.Create(MessageType.GetFinancialReport, new { From = from.ToString("o"), To = to.ToString("o"), UsePaidVoidDate = usePaidVoidDate }));

    public Task GetFinancialAdjustmentsAsync(int memberId, DateTime from, DateTime to)
        => Send(NetworkMessage.Create(MessageType.GetFinancialAdjustments, new { MemberId = memberId, From = from.ToString("o"), To = to.ToString("o") }));

    /// <summary>
    /// entityType is a free string passed through as given; the new date uses the same "o" format
    /// as the report queries.
    /// </summary>
    public Task UpdateFinancialDateAsync(string entityType, int id, DateTime newDate)
        => Send(NetworkMessage.Create(MessageType.UpdateFinancialDate, new { EntityType = entityType, Id = id, NewDate = newDate.ToString("o") }));

    /// <summary>
    /// Only the log entry id is sent.
    /// </summary>
    public Task VoidBalanceTransactionAsync(int logId)
        => Send(NetworkMessage.Create(MessageType.VoidBalanceTransaction, new { LogId = logId }));
    /// <summary>
    /// Sets one member's lock flag; for many members at once, the batch form below sends a single
    /// message.
    /// </summary>
    public Task SetMemberLockedAsync(int mId,bool locked)=>Send(NetworkMessage.Create(MessageType.SetMemberLocked,new{MemberId=mId,Locked=locked}));
    /// <summary>
    /// ToList takes a snapshot of the ids at call time, so changing the source afterwards does not
    /// change the message.
    /// </summary>
    public Task BatchSetMemberLockedAsync(IEnumerable<int> memberIds,bool locked)
        => Send(NetworkMessage.Create(MessageType.BatchSetMemberLocked,new{MemberIds=memberIds.ToList(),Locked=locked}));
    public Task ResetMemberPasswordAsync(int mId)=>Send(NetworkMessage.Create(MessageType.ResetMemberPassword,new{MemberId=mId}));
    public Task SetNeedsProfileUpdateAsync(int mId,bool n)=>Send(NetworkMessage.Create(MessageType.SetMemberNeedsProfileUpdate,new{MemberId=mId,Needs=n}));
    /// <summary>
    /// Sends the same message type and payload shape as SetMemberUserGroup in the extensions
    /// region; the two differ only in name.
    /// </summary>
    public Task SetMemberUserGroupAsync(int mId,int gId)=>Send(NetworkMessage.Create(MessageType.SetMemberUserGroup,new{MemberId=mId,GroupId=gId}));
    // Member notes
    public Task AddMemberNoteAsync(MemberNote note)
        => Send(NetworkMessage.Create(MessageType.AddMemberNote, note));
    /// <summary>
    /// limit defaults to 0 and is sent as given.
    /// </summary>
    public Task GetMemberNotesAsync(int mId, int limit = 0)
        => Send(NetworkMessage.Create(MessageType.GetMemberNotes, new { MemberId = mId, Limit = limit }));
    public Task ClearMemberNotesAsync(int mId)
        => Send(NetworkMessage.Create(MessageType.ClearMemberNotes, new { MemberId = mId }));
    // Game wishes
    public Task GetGameWishesAsync() => Send(NetworkMessage.Create(MessageType.GetGameWishes, new { }));
    /// <summary>
    /// Only the wish id is sent.
    /// </summary>
    public Task DismissGameWishAsync(int wishId) => Send(NetworkMessage.Create(MessageType.DismissGameWish, new { WishId = wishId }));
    // Client-initiated booking requests awaiting admin review
    public Task GetClientBookingRequestsAsync() => Send(NetworkMessage.Create(MessageType.GetClientBookingRequests, new { }));
    // Leaderboard opt-out toggle
    public Task AdminSetLeaderboardOptOutAsync(int memberId, bool optOut)
        => Send(NetworkMessage.Create(MessageType.AdminSetLeaderboardOptOut, new { MemberId = memberId, OptOut = optOut }));
    #endregion

    #region Sales Cart
    /// <summary>
    /// userSessionId and memberId are nullable and are sent as null when not given; balanceToDeduct
    /// and bonusToDeduct default to 0, and paymentMethodId defaults to 0.
    /// </summary>
    public Task AddProductToSessionAsync(int sessionId,int productId,int qty,int paymentMethodId=0,int? userSessionId=null,int? memberId=null,decimal balanceToDeduct=0,decimal bonusToDeduct=0)
        => Send(NetworkMessage.Create(MessageType.AddProductToSession,new{SessionId=sessionId,ProductId=productId,Quantity=qty,PaymentMethodId=paymentMethodId,UserSessionId=userSessionId,MemberId=memberId,BalanceToDeduct=balanceToDeduct,BonusToDeduct=bonusToDeduct}));
    public Task GetSessionProductsAsync(int sessionId) => Send(NetworkMessage.Create(MessageType.GetSessionProducts,new{SessionId=sessionId}));
    /// <summary>
    /// paymentMethodId defaults to 0 when the caller gives none.
    /// </summary>
    public Task AcceptProductRequestAsync(int reqId,int paymentMethodId=0)
        => Send(NetworkMessage.Create(MessageType.AcceptProductRequest,new{RequestId=reqId,PaymentMethodId=paymentMethodId}));
    public Task DeclineProductRequestAsync(int reqId)
        => Send(NetworkMessage.Create(MessageType.DeclineProductRequest,new{RequestId=reqId}));
    #endregion

    #region Booking
    /// <summary>
    /// The Booking object itself is the payload.
    /// </summary>
    public Task AddBookingAsync(Booking b) => Send(NetworkMessage.Create(MessageType.AddBooking,b));
    /// <summary>
    /// Sends both the id of the booking being replaced and the whole new Booking in one message.
    /// </summary>
    public Task EditBookingAsync(int oldId,Booking newB) => Send(NetworkMessage.Create(MessageType.EditBooking,new{OldBookingId=oldId,NewBooking=newB}));
    /// <summary>
    /// Cancel, release and delete each have their own message type but the same payload, a single
    /// BookingId.
    /// </summary>
    public Task CancelBookingAsync(int id) => Send(NetworkMessage.Create(MessageType.CancelBooking,new{BookingId=id}));
    public Task ReleaseBookingAsync(int id) => Send(NetworkMessage.Create(MessageType.ReleaseBooking,new{BookingId=id}));
    public Task DeleteBookingAsync(int id) => Send(NetworkMessage.Create(MessageType.DeleteBooking,new{BookingId=id}));
    /// <summary>
    /// Asks for a booking's log entries; like the other queries it returns nothing itself.
    /// </summary>
    public Task GetBookingLogsAsync(int bookingId) => Send(NetworkMessage.Create(MessageType.GetBookingLogs,new{BookingId=bookingId}));
    #endregion

    #region Screen Share

    public async Task RequestScreenShareAsync(int pcNum, bool relay)
    {
        // The log line is written before the send, so the request is logged even if Send then
        // fails.
        ConnLog($"[ScreenShare] RequestScreenShareAsync pc={pcNum} relay={relay}");
        await Send(NetworkMessage.Create(MessageType.RequestScreenShare, new { ComputerNumber = pcNum, Relay = relay }));
    }

    /// <summary>
    /// The log line comes before the send here as well.
    /// </summary>
    public async Task StopScreenShareAsync(int pcNum)
    {
        ConnLog($"[ScreenShare] StopScreenShareAsync pc={pcNum}");
        await Send(NetworkMessage.Create(MessageType.StopScreenShare, new { ComputerNumber = pcNum }));
    }

    /// <summary>
    /// The raw input bytes are Base64-encoded into a string, so every 3 bytes become 4 characters;
    /// a null array makes Convert.ToBase64String throw before anything is sent.
    /// </summary>
    public async Task SendRemoteInputAsync(int pcNum, byte[] data)
        => await Send(NetworkMessage.Create(MessageType.RemoteInput, new { ComputerNumber = pcNum, Data = Convert.ToBase64String(data) }));

    #endregion
    #region Client Voice Chat

    /// <summary>Ask the client PC to open its voice chat with this admin.</summary>
    public async Task RequestVoiceChatAsync(int pcNum, bool relay)
        => await Send(NetworkMessage.Create(MessageType.RequestVoiceChat, new { ComputerNumber = pcNum, Relay = relay }));

    public async Task StopVoiceChatAsync(int pcNum)
        => await Send(NetworkMessage.Create(MessageType.StopVoiceChat, new { ComputerNumber = pcNum }));

    /// <summary>
    /// Unlike remote input, the audio arrives already Base64-encoded and is passed through
    /// unchanged.
    /// </summary>
    public async Task SendVoiceFrameToClientAsync(int pcNum, string base64Pcm)
        => await Send(NetworkMessage.Create(MessageType.VoiceFrameToClient, new { ComputerNumber = pcNum, Data = base64Pcm }));

    #endregion

    #region File Transfer

    /// <summary>
    /// Like screen share and voice chat, a file-transfer session starts with a relay flag and ends
    /// with a matching stop call.
    /// </summary>
    public async Task RequestFileTransferSessionAsync(int pcNum, bool relay)
        => await Send(NetworkMessage.Create(MessageType.RequestFileTransferSession, new { ComputerNumber = pcNum, Relay = relay }));

    public async Task StopFileTransferSessionAsync(int pcNum)
        => await Send(NetworkMessage.Create(MessageType.StopFileTransferSession, new { ComputerNumber = pcNum }));

    /// <summary>
    /// Only RequestId, Op and Payload are copied out of the envelope; a null envelope throws before
    /// Send is called.
    /// </summary>
    public async Task SendFileTransferRequestAsync(int pcNum, FileTransferEnvelope env)
        => await Send(NetworkMessage.Create(MessageType.FileTransferRequest,
            new { ComputerNumber = pcNum, RequestId = env.RequestId, Op = env.Op, Payload = env.Payload }));

    #endregion
    #region - Extensions (admin-side)

    /// <summary>
    /// Builds the same SetMemberUserGroup payload as SetMemberUserGroupAsync, so changing the
    /// message for one means changing it for both.
    /// </summary>
    public Task SetMemberUserGroup(int memberId, int groupId)
        => Send(NetworkMessage.Create(MessageType.SetMemberUserGroup,
            new { MemberId = memberId, GroupId = groupId }));

    /// <summary>Admin-side: charges products to a member, optionally deducted from the balance.</summary>
    public Task AddProductChargeToMemberAsync(int memberId, int productId, int qty, bool deductFromBalance)
        => Send(NetworkMessage.Create(MessageType.AddProductChargeToMember,
            new { MemberId = memberId, ProductId = productId, Quantity = qty, DeductFromBalance = deductFromBalance }));

    /// <summary>Admin-side: sells multiple products to a guest (no session).</summary>
    public Task AddGuestSaleCartAsync(IEnumerable<(int ProductId, int Qty)> items, int paymentMethodId)
        => Send(NetworkMessage.Create(MessageType.AddGuestSaleCart,
            new { PaymentMethodId = paymentMethodId, Items = items.Select(i => new { i.ProductId, Quantity = i.Qty }).ToArray() }));
    #endregion
}
