/*
 * Checks that protobuf messages survive serialising and parsing: a Welcome, a PlayerState with an
 * ammo holding and a ShopAction are turned into bytes and back and then compared. It also checks
 * through the reflection descriptors that ServerMessage belongs to the Snapshot proto file and
 * ClientMessage to the Intent file.
 */
using Google.Protobuf;
using Priviria.V1;
using Xunit;

namespace Selbevan.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void MessagesRoundTripThroughTheTrackedHolders()
        {
            var server = new ServerMessage
            {
                Welcome = new Welcome { EntityId = 7, SectorId = "sector.alpha", SnapshotRateHz = 10, IsDemo = true },
            };
            var state = new ServerMessage { PlayerState = new PlayerState { Money = 1234, Level = 3, ActiveShipId = "ship.scout" } };
            state.PlayerState.Ammo.Add(new AmmoHolding { ItemId = "ammo.x1", Count = 500 });
            var shop = new ClientMessage { ShopAction = new ShopAction { Kind = ShopActionKind.BuyModule, ModuleId = "module.laser1", Count = 2 } };

            var welcome = ServerMessage.Parser.ParseFrom(server.ToByteArray());
            var player = ServerMessage.Parser.ParseFrom(state.ToByteArray());
            var action = ClientMessage.Parser.ParseFrom(shop.ToByteArray());

            // Equal compares generated messages by value, field by field.
            Assert.Equal(server, welcome);
            // The oneof case must survive parsing as Welcome.
            Assert.Equal(ServerMessage.PayloadOneofCase.Welcome, welcome.PayloadCase);
            Assert.Equal("sector.alpha", welcome.Welcome.SectorId);
            Assert.Equal(500, player.PlayerState.Ammo[0].Count);
            Assert.Equal(ShopActionKind.BuyModule, action.ShopAction.Kind);
            Assert.Same(SnapshotReflection.Descriptor, ServerMessage.Descriptor.File);
            Assert.Same(IntentReflection.Descriptor, ClientMessage.Descriptor.File);
            Assert.Equal("Welcome", Welcome.Descriptor.Name);
        }
    }
}
