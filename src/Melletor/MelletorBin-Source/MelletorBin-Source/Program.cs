using System;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.TransferQueue;


namespace GarleVik
{
	public class Program
	{
		//starts the service on the K2 application server and transfer queue; it runs until a line is entered or standard input closes
		public static int Main(string[] args)
		{
			GarleVik service = null;
			try
			{
				service = new GarleVik(new AppServerClass(), new XfrQueueClass());
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}

			Console.ReadLine();
			service.StopImportMonitor();
			return 0;
		}
	}
}
