using System;
using TankTyrant.Meta;
using TankTyrant.Presentation.Game;
using Xunit;

namespace TankTyrant.Tests
{
    // The clan leadership's calls run in-process: at 1280×800 the member rows are too narrow for their buttons.
    public partial class PresentationTests
    {
        /// <summary>Runs one of the game's server calls to its answer; null when the server agreed.</summary>
        private static string Answer(Action<Action<string>> call)
        {
            string said = "none";
            call(e => said = e);
            FramesUntil(() => said != "none");
            return said;
        }

        [Fact]
        public void ClanRolesKickHandOverDonationsSlotsAndContributionsFollowTheServersClan()
        {
            using var server = new ServerRun();
            AgainstTheServer(server, () =>
            {
                PlayerProfile lead = PlayerProfile.CreateNew(), aide = PlayerProfile.CreateNew(), rook = PlayerProfile.CreateNew();
                Assert.Null(Answer(d => GameServer.Register(lead, "Opal", d)));
                Assert.Null(Answer(d => GameServer.Register(aide, "Pyre", d)));
                Assert.Null(Answer(d => GameServer.Register(rook, "Quay", d)));
                Assert.Null(Answer(d => GameServer.CreateClan(lead, "Kestrel Wing", "KST", d)));
                foreach (var p in new[] { aide, rook })
                {
                    Assert.Null(Answer(d => GameServer.Join(p, lead.ClanId, d)));
                    Assert.Null(Answer(d => GameServer.AnswerJoinRequest(lead, p.ServerPlayerId, true, d)));
                }
                int RoleOf(PlayerProfile p) => GameServer.ClanMembers.Find(m => m.playerId == p.ServerPlayerId)?.role ?? -1;

                // The leader makes an officer; an officer may kick a member but not give roles.
                Assert.Null(Answer(d => GameServer.SetClanRole(lead, aide.ServerPlayerId, 1, d)));
                Assert.Equal(1, RoleOf(aide));
                Assert.Equal("not_leader", Answer(d => GameServer.SetClanRole(aide, rook.ServerPlayerId, 1, d)));
                Assert.Null(Answer(d => GameServer.KickFromClan(aide, rook.ServerPlayerId, d)));
                Assert.Equal(-1, RoleOf(rook));
                Assert.Equal(2, aide.ClanMembers);
                // Handing over the lead leaves the old leader an officer.
                Assert.Null(Answer(d => GameServer.SetClanRole(lead, aide.ServerPlayerId, 2, d)));
                Assert.Equal(2, RoleOf(aide));
                Assert.Equal(1, RoleOf(lead));

                // A won match's ticket carries its Tyrium to the treasury; the slot button's rule
                // (treasury of price × 10000 units) then holds, and the slot is paid from it.
                GameServer.LocalTicketAnswer issued = null;
                GameServer.LocalMatchTicket(lead, new GameServer.LocalTicketRequest { tankId = "starter", tankRank = 1, stats = new int[0], teamSize = 1 },
                    (a, e) => issued = a ?? throw new InvalidOperationException(e));
                FramesUntil(() => issued != null);
                lead.PendingTicket = issued.ticket;
                lead.PendingProof = "proof";
                long units = GameServer.NextSlotPrice * Tyrium.UnitsPerTyrium;
                Assert.Equal("clan_tyrium", Answer(d => GameServer.BuyClanSlot(aide, d)));
                Assert.Null(Answer(d => GameServer.Donate(lead, units, d, fromWin: true)));
                Assert.Equal(units, GameServer.ClanTyrium);
                Assert.Equal(units, GameServer.ClanMembers.Find(m => m.playerId == lead.ServerPlayerId).donatedUnits);
                Assert.Null(lead.PendingTicket);
                Assert.Null(Answer(d => GameServer.BuyClanSlot(aide, d)));
                Assert.Equal(11, GameServer.ClanSlots);
                Assert.Equal(0L, GameServer.ClanTyrium);

                // The ticketed match also counts toward the clan's achievements.
                GameServer.ContributeToClan(lead, true, 900, 0, 1200, 2, 0, false, 0, issued.ticket);
                FramesUntil(() => lead.ClanTogether.matches == 1);
                Assert.Equal(1L, lead.ClanTogether.wins);
                Assert.Equal(900L, lead.ClanTogether.damage);

                // The kicked pilot's own account no longer has the clan.
                Assert.Null(Answer(d => GameServer.RefreshMe(rook, d)));
                Assert.Equal(0, rook.ClanId);
            });
        }
    }
}
