// Drives the command-station stand-in (stubs/CommandStation) through XpressnetConnectorRoco once
// with each job and prints what comes back.
using System;
using XpressnetLib;
using XpressnetStandIn;

class Program
{
    static void Main()
    {
        // The using block disposes the station on exit, closing both sides of its pseudo-terminal;
        // the connector's Disconnect runs before that.
        using (CommandStation station = new CommandStation())
        {
            XpressnetConnectorRoco xnet = new XpressnetConnectorRoco(station.PortName);
            // The handler runs when the library reports a frame that arrives without a request,
            // such as the one OperateFromAnotherDevice sends below.
            xnet.UnrequestedMessageReceived += (sender, xa) =>
                Console.WriteLine("loco " + xa.AddressLow() + " taken by " + xa.Message());
            Console.WriteLine("Connect: " + xnet.Connect() + ", IsConnected: " + xnet.IsConnected);

            Console.WriteLine("LocoSetSpeedAndDirection(3, 128, 40, true): " + xnet.LocoSetSpeedAndDirection(3, 128, 40, true));
            Console.WriteLine("LocoLights(3, true): " + xnet.LocoLights(3, true));
            Console.WriteLine("LocoSetFunction(3, 2, true): " + xnet.LocoSetFunction(3, 2, true));
            LocoInfo li = xnet.LocoInformation(3);
            Console.WriteLine("LocoInformation(3): speed " + li.Speed + ", direction " + li.Direction + ", steps " + li.Steps
                + ", f0 " + li.FunctionStatus(0) + ", f2 " + li.FunctionStatus(2) + ", free " + li.IsFree);

            // The station marks loco 3 as held and sends an 0xE3 0x40 frame with the address
            // unasked. The pause gives the event time to print, and the next information reply
            // carries bit 0x08.
            station.OperateFromAnotherDevice(3);
            System.Threading.Thread.Sleep(200);
            Console.WriteLine("LocoInformation(3) free: " + xnet.LocoInformation(3).IsFree);

            Console.WriteLine("EmergencyStop: " + xnet.EmergencyStop());
            Console.WriteLine("ResumeOperation: " + xnet.ResumeOperation());

            AccessoryInfo ai = xnet.AccessoryOperate(5, true, 2);
            Console.WriteLine("AccessoryOperate(5, true, 2): " + ai.OpResult + ", finished " + ai.Finished);
            ai = xnet.AccessoryInformation(5);
            Console.WriteLine("AccessoryInformation(5): " + ai.OpResult + ", " + ai.AccType + ", group " + ai.GroupAddress);
            ai = xnet.AccessoryOperateMomentary(6, 1, 50);
            Console.WriteLine("AccessoryOperateMomentary(6, 1, 50): " + ai.OpResult);

            Console.WriteLine("Disconnect: " + xnet.Disconnect());
        }
    }
}
