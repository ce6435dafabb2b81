/*
 * Feeds the client's parent folder and product type into NLog configuration variables, so log
 * layouts can use them.
 */
using NetExamClient.Service;
using NLog;
using NLog.Layouts;

namespace NetExamClient.Configurators;

public static class Configurator
{
	public static void ConfigureLogger()
	{
		var productTypeReader = ClientProductTypeReader.Instance;

		LogManager.Configuration.Variables["ClientParentDirectory"] = new SimpleLayout(productTypeReader.FindApplicationParentFolder());
		LogManager.Configuration.Variables["ClientProductType"] = new SimpleLayout(productTypeReader.GetProductType().ToString());
		// Without this call, loggers that already exist would keep their old configuration.
		LogManager.ReconfigExistingLoggers();
	}
}
