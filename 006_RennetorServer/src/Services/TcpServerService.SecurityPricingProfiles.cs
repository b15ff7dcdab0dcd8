/*
 * Serves admin requests for member offer history, user session data, security profiles, pricing
 * profiles and daily cap rules. Each handler reads its payload, calls _db and replies on the same
 * connection. Several payloads are parsed as dynamic JSON and cast directly, so a missing MemberId
 * or Id fails the cast. Saving a security profile pushes it to affected clients in the background,
 * and deleting one pushes SecurityProfile.AllOn to devices whose type used it. Pricing and daily
 * cap changes send the reread list to every admin connection before confirming to the sender.
 */
using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Rennetor.Server.Services
{
	public partial class TcpServerService
	{
		// ══════════════════════════════════════════════════════════
		//  MEMBER OFFER HISTORY
		// ══════════════════════════════════════════════════════════
		private async Task HandleGetMemberOffers(ConnectedClient client, NetworkMessage msg)
		{
			var req = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
			int  memberId = (int)req.MemberId;
			// Limit and HideConsumed are optional and become 0 and false when absent before
			// reaching GetMemberOffers.
			int  limit    = req.Limit != null ? (int)req.Limit : 0;
			bool hide     = req.HideConsumed != null ? (bool)req.HideConsumed : false;

			var offers = _db.GetMemberOffers(memberId, limit, hide);
			await SendTo(client, NetworkMessage.Create(MessageType.MemberOfferList, offers));
		}

		private async Task HandleGetUserSession(ConnectedClient client, NetworkMessage msg)
		{
			var req = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
			int memberId = (int)req.MemberId;
			var response = _db.GetUserSessionData(memberId);
			await SendTo(client, NetworkMessage.Create(MessageType.UserSessionData, response));
		}

		// ══════════════════════════════════════════════════════════
		//  USER SESSION ACTIONS
		// ══════════════════════════════════════════════════════════
		private async Task HandleRefreshUserSession(ConnectedClient client, NetworkMessage msg)
		{
			var req = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
			int memberId = (int)req.MemberId;

			var (success, message) = _db.RefreshUserSession(memberId);
			// On failure the database message goes back as an Error and no session data is sent.
			// On success the data is reread so the reply shows the refreshed state.
			if (!success)
			{
				await SendTo(client, NetworkMessage.Create(MessageType.Error, new
				{
					Message = message
				}));
				return;
			}

			Log($"UserSession refreshed for member {memberId} by {ResolveEmployeeName(client.Employee?.Id)}");
			var response = _db.GetUserSessionData(memberId);
			await SendTo(client, NetworkMessage.Create(MessageType.UserSessionData, response));
		}

		// ══════════════════════════════════════════════════════════
		//  RENNETOR SECURITY PROFILES
		// ══════════════════════════════════════════════════════════

		private Task HandleGetSecurityProfiles(ConnectedClient client) =>
			SendTo(client, NetworkMessage.Create(MessageType.SecurityProfileList, _db.GetSecurityProfiles()));

		private async Task HandleSaveSecurityProfile(ConnectedClient client, NetworkMessage msg)
		{
			var p  = msg.GetPayload<SecurityProfile>();
			int id = _db.SaveSecurityProfile(p);
			// A positive id from the save replaces p.Id; otherwise the payload's own Id is kept,
			// and the push runs only if that Id is positive.
			if (id > 0) p.Id = id;
			if(p.Id > 0)
			{
				// The push is started with Task.Run and not awaited, so the sender gets the list
				// without waiting for affected clients.
				_ = Task.Run(async () =>
				{
					await PushProfileToAffectedClientsAsync(p.Id, p);
				});
			}
			await SendTo(client, NetworkMessage.Create(MessageType.SecurityProfileList, _db.GetSecurityProfiles()));
		}

		private async Task HandleDeleteSecurityProfile(ConnectedClient client, NetworkMessage msg)
		{
			int id = (int)JsonConvert.DeserializeObject<dynamic>(msg.Payload).Id;
			var profile = _db.GetSecurityProfile(id);
			// A missing or default profile is never deleted; the sender just gets the current list
			// back.
			if (profile == null || profile.IsDefault)
			{
				await SendTo(client, NetworkMessage.Create(MessageType.SecurityProfileList, _db.GetSecurityProfiles()));
				return;
			}

			// Assigned device types are read before DeleteSecurityProfile runs, so the list
			// reflects assignments from before the deletion.
			var assignedTypes = _db.GetDeviceTypeDefinitions()
								   .Where(d => d.SecurityProfileId == id)
								   .ToList();

			_db.DeleteSecurityProfile(id);

			// Send AllOn immediately to any device whose type was using this profile
			foreach (var type in assignedTypes)
				await PushProfileToClientsByDeviceTypeAsync(type.DeviceTypeInt, SecurityProfile.AllOn);
			
			await SendTo(client, NetworkMessage.Create(MessageType.SecurityProfileList, _db.GetSecurityProfiles()));
		}

		// ══════════════════════════════════════════════════════════
		//  PRICING PROFILES
		// ══════════════════════════════════════════════════════════

		private Task HandleGetPricingProfiles(ConnectedClient client) =>
			SendTo(client, NetworkMessage.Create(MessageType.PricingProfileList, _db.GetAllPricingProfiles()));

		private async Task HandleSavePricingProfile(ConnectedClient client, NetworkMessage msg)
		{
			var profile = msg.GetPayload<PricingProfile>();
			int id      = _db.SavePricingProfile(profile);
			// Id is taken from the save result with no check, unlike the security profile handler.
			// RefreshComputerRates runs after the sync.
			profile.Id  = id;
			_db.SyncComputerRatesFromPricingProfiles();
			RefreshComputerRates();
			// Push to all admin connections
			var push = NetworkMessage.Create(MessageType.PricingProfileList, _db.GetAllPricingProfiles());
			List<ConnectedClient> copy;
			// The admin list is copied under _adminLock and sent from the copy, so sends happen
			// outside the lock.
			lock (_adminLock) copy = new List<ConnectedClient>(_adminClients);
			// SendTo is not awaited, so the broadcasts overlap and SendOk can be sent before they
			// finish.
			foreach (var c in copy) SendTo(c, push);

			await SendOk(client, "Pricing profile saved.");
		}

		private async Task HandleDeletePricingProfile(ConnectedClient client, NetworkMessage msg)
		{
			int id = (int)JsonConvert.DeserializeObject<dynamic>(msg.Payload).Id;
			_db.DeletePricingProfile(id);
			RefreshComputerRates();
			var push = NetworkMessage.Create(MessageType.PricingProfileList, _db.GetAllPricingProfiles());
			List<ConnectedClient> copy;
			lock (_adminLock) copy = new List<ConnectedClient>(_adminClients);
			foreach (var c in copy) SendTo(c, push);
			await SendOk(client, "Pricing profile deleted.");
		}

		private Task HandleGetDailyCapRules(ConnectedClient client) =>
			SendTo(client, NetworkMessage.Create(MessageType.DailyCapRuleList, _db.GetDailyCapRules()));

		private async Task HandleSaveDailyCapRule(ConnectedClient client, NetworkMessage msg)
		{
			var rule = msg.GetPayload<DailyCapRule>();
			// The save result is not used; the broadcast list is reread from the database.
			_db.SaveDailyCapRule(rule);
			var push = NetworkMessage.Create(MessageType.DailyCapRuleList, _db.GetDailyCapRules());
			List<ConnectedClient> copy;
			lock (_adminLock) copy = new List<ConnectedClient>(_adminClients);
			foreach (var c in copy) SendTo(c, push);
			await SendOk(client, "Daily cap rule saved.");
		}
	}



}
