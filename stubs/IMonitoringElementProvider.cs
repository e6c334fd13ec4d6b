// Stand-in for the unpublished Spider monitoring framework: only the members MonitoringService calls.
namespace Alrinor.Spider.MonitoringFramework.Abstractions
{
	public interface IMonitoringElementProvider
	{
		void Start();

		void Stop();
	}
}
