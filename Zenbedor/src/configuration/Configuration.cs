/*
 * Holds the API path constant and the payment domain, which MainViewModel.baseDomain can change at
 * runtime.
 */
namespace Zenbedor.configuration
{
	struct Configuration
	{
		public const string APIPath = "/api/in-app-payments/windows/1/";

			public static string PaymentDomain = "https://w.paygate.example";
	}
}
