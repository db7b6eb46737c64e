/*
 * Runs the library's connector against the pseudo-terminal command station and checks what comes
 * back. Each test gets a new station and connector from the constructor, and Dispose disconnects
 * and then disposes the station, so no loco or turnout state carries over between tests. Most
 * tests connect, send a command and then query the station's stored state. Others cover calls made
 * before Connect, replies split into one- or two-byte pieces through ChunkSize, and unrequested
 * broadcasts raised as events.
 */
using System;
using System.Threading;
using Xunit;
using XpressnetLib;
using XpressnetStandIn;

namespace XpressnetLib.Tests
{
    public class XpressnetConnectorRocoTests : IDisposable
    {
        private CommandStation _station = new CommandStation();
        private XpressnetConnectorRoco _xnet;

        //a command busy-waits 50 ms for its reply, which the port hands to a pool thread
        static XpressnetConnectorRocoTests()
        {
            // Eight worker and eight I/O threads are kept ready, so the pool thread that handles a
            // reply does not wait for the pool to grow while a command spins.
            ThreadPool.SetMinThreads(8, 8);
        }

        public XpressnetConnectorRocoTests()
        {
            _xnet = new XpressnetConnectorRoco(_station.PortName);
        }

        public void Dispose()
        {
            _xnet.Disconnect();
            // Disposing the station closes the master side, so its reader's Read throws and the
            // exception is caught, which ends that thread.
            _station.Dispose();
        }

        [Fact]
        public void ConnectAndDisconnect()
        {
            Assert.True(_xnet.Connect());
            Assert.True(_xnet.IsConnected);
            Assert.True(_xnet.Disconnect());
            Assert.False(_xnet.IsConnected);
        }

        [Fact]
        public void CommandsBeforeConnectAnswerFalseOrNull()
        {
            // Connect is never called here, so each command is expected to fail: false for a bool
            // result and null for an information object.
            Assert.False(_xnet.LocoLights(3, true));
            Assert.False(_xnet.LocoSetFunction(3, 6, true));
            Assert.False(_xnet.LocoSetSpeedAndDirection(3, 28, 10, true));
            Assert.Null(_xnet.LocoInformation(3));
            Assert.False(_xnet.EmergencyStop());
            Assert.False(_xnet.ResumeOperation());
            Assert.Null(_xnet.AccessoryOperate(1, true, 1));
            Assert.Null(_xnet.AccessoryInformation(1));
            Assert.Null(_xnet.AccessoryOperateMomentary(1, 1, 0));
        }

        [Fact]
        public void SpeedAndDirectionReadBack()
        {
            _xnet.Connect();
            Assert.True(_xnet.LocoSetSpeedAndDirection(3, 128, 40, true));
            LocoInfo li = _xnet.LocoInformation(3);
            Assert.Equal(40, li.Speed);
            Assert.True(li.Direction);
            Assert.Equal(128, li.Steps);
            Assert.True(li.IsFree);

            //an unknown step count goes out as 28 steps
            Assert.True(_xnet.LocoSetSpeedAndDirection(3, 50, 12, false));
            li = _xnet.LocoInformation(3);
            Assert.Equal(28, li.Steps);
            Assert.Equal(12, li.Speed);
            Assert.False(li.Direction);

            //a long address drives its own loco, not the one at its low byte
            Assert.True(_xnet.LocoSetSpeedAndDirection(1000, 28, 7, true));
            Assert.Equal(7, _xnet.LocoInformation(1000).Speed);
            Assert.Equal(0, _xnet.LocoInformation(232).Speed);

            //replies that reach the port one or two bytes at a time
            foreach (int chunk in new int[] { 1, 2 })
            {
                _station.ChunkSize = chunk;
                Assert.True(_xnet.LocoSetSpeedAndDirection(3, 28, chunk, true));
                Assert.Equal(chunk, _xnet.LocoInformation(3).Speed);
            }
        }

        [Fact]
        public void FunctionsKeepTheirGroup()
        {
            _xnet.Connect();
            foreach (int function in new int[] { 1, 4, 5, 8, 9, 12 })
                Assert.True(_xnet.LocoSetFunction(5, function, true));
            Assert.True(_xnet.LocoSetFunction(5, 4, false));
            LocoInfo li = _xnet.LocoInformation(5);
            for (int function = 0; function <= 12; function++)
                Assert.Equal(function == 1 || function == 5 || function == 8 || function == 9 || function == 12, li.FunctionStatus(function));

            //a long address keeps its own functions
            Assert.True(_xnet.LocoSetFunction(1005, 1, true));
            // 1005 is 0x03ED, whose low byte 0xED is 237, so loco 237 must not show function 1.
            Assert.False(_xnet.LocoInformation(237).FunctionStatus(1));
        }

        [Fact]
        public void LocoLights()
        {
            _xnet.Connect();
            // F2 is set first so the check can show that switching the lights on leaves F2 on and
            // F1 off.
            _xnet.LocoSetFunction(7, 2, true);
            Assert.True(_xnet.LocoLights(7, true));
            LocoInfo li = _xnet.LocoInformation(7);
            Assert.True(li.FunctionStatus(0));
            Assert.True(li.FunctionStatus(2));
            Assert.False(li.FunctionStatus(1));
        }

        [Fact]
        public void EmergencyStopAndResume()
        {
            _xnet.Connect();
            _xnet.LocoSetSpeedAndDirection(3, 28, 20, true);
            Assert.True(_xnet.EmergencyStop());
            LocoInfo li = _xnet.LocoInformation(3);
            Assert.Equal(0, li.Speed);
            Assert.True(li.Direction);
            Assert.True(_xnet.ResumeOperation());
        }

        [Fact]
        public void AccessoryOperateThenInformation()
        {
            _xnet.Connect();
            // In these tests output 1 reads back as Side and output 2 as Straight, both from the
            // operation reply and from a later information query.
            AccessoryInfo ai = _xnet.AccessoryOperate(3, true, 1);
            Assert.Equal(OperationResult.Side, ai.OpResult);
            Assert.True(ai.Finished);
            Assert.Equal(OperationResult.Straight, _xnet.AccessoryOperate(4, true, 2).OpResult);

            ai = _xnet.AccessoryInformation(3);
            Assert.Equal(OperationResult.Side, ai.OpResult);
            Assert.Equal(3, ai.Address);
            Assert.Equal(AccessoryType.DecoderFeedback, ai.AccType);
            ai = _xnet.AccessoryInformation(4);
            Assert.Equal(OperationResult.Straight, ai.OpResult);
            Assert.Equal(0, ai.GroupAddress);
            Assert.True(ai.Finished);
        }

        [Fact]
        public void AccessoryOperateMomentary()
        {
            _xnet.Connect();
            // Output 2 held for 20 ms is expected to report Straight, as output 2 does in
            // AccessoryOperate.
            AccessoryInfo ai = _xnet.AccessoryOperateMomentary(6, 2, 20);
            Assert.Equal(6, ai.Address);
            Assert.Equal(OperationResult.Straight, ai.OpResult);
        }

        [Fact]
        public void LocoTakenByAnotherDevice()
        {
            _xnet.Connect();
            ManualResetEventSlim raised = new ManualResetEventSlim();
            XpressnetArgs args = null;
            // The handler runs on another thread, so args is read only after the event or the spin
            // confirms it was set.
            _xnet.UnrequestedMessageReceived += (sender, xa) => { args = xa; raised.Set(); };
            _station.OperateFromAnotherDevice(9);
            Assert.True(raised.Wait(2000));
            Assert.Equal(XpressnetMessage.AnotherDevice, args.Message());
            Assert.Equal(9, args.AddressLow());

            //the next broadcast, in short pieces, names its own loco
            raised.Reset();
            // The five-byte broadcast (header, 0x40, two address bytes, checksum) now arrives as
            // 2, 2 and 1 bytes.
            _station.ChunkSize = 2;
            _station.OperateFromAnotherDevice(10);
            Assert.True(raised.Wait(2000));
            Assert.Equal(10, args.AddressLow());

            //broadcasts back to back each raise the event
            _station.ChunkSize = 0;
            _station.OperateFromAnotherDevice(11);
            _station.OperateFromAnotherDevice(12);
            // Two broadcasts sent back to back may come in one read. Waiting until the last args
            // names loco 12 checks that the second frame was handled too.
            Assert.True(SpinWait.SpinUntil(() => args.AddressLow() == 12, 2000));
            Assert.False(_xnet.LocoInformation(9).IsFree);
        }
    }
}
