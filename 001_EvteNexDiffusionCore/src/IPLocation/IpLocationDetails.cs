/*
 * Looks up the caller's public address and the geographic location of an address through web
 * services, keeping every result as text. IpLocator builds request URLs from the Hosts array and
 * downloads them with WebClient. It passes the bytes to ProcessXmlResult, which walks the child
 * elements of the XML root and copies each recognized element's text into a new IpLocationDetails.
 * Every lookup catches all exceptions and reports failure as an empty string or null, so callers
 * must check the result. Hosts is shared static state read at each call, so replacing it changes
 * every later lookup.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;

namespace EvteNex.DiffusionCore.IPLocation
{
	/// <summary>
	///  Contains details on a IP location returned from the Geobytes service.
	/// </summary>
    public class IpLocationDetails
    {
        /// <summary>
        /// Every property is plain text set by ProcessXmlResult and stays null when its element is
        /// absent from the reply.
        /// </summary>
        public string Adm
        {
            get;
            set;
        }

        public string AreaCode
        {
            get;
            set;
        }

        public string Certainty
        {
            get;
            set;
        }

        /// <summary>
        /// City, Country, Latitude, Longitude and Certainty accept both a lowercase and a
        /// capitalized element name, so either reply format fills them.
        /// </summary>
        public string City
        {
            get;
            set;
        }

        public string CityId
        {
            get;
            set;
        }

        public string Code
        {
            get;
            set;
        }

        public string Comment
        {
            get;
            set;
        }

        public string Country
        {
            get;
            set;
        }

        public string CountryId
        {
            get;
            set;
        }

        public string Dma
        {
            get;
            set;
        }

        public string DmaId
        {
            get;
            set;
        }

        public string Fips
        {
            get;
            set;
        }

        public string Internet
        {
            get;
            set;
        }

        /// <summary>
        /// Ip is filled from an IP element and IpAddress from an ipaddress element. They are set
        /// independently, and both can hold values.
        /// </summary>
        public string Ip
        {
            get;
            set;
        }

        public string IpAddress
        {
            get;
            set;
        }

        public string Iso2
        {
            get;
            set;
        }

        public string Iso3
        {
            get;
            set;
        }

        public string Ison
        {
            get;
            set;
        }

        /// <summary>
        /// Latitude and Longitude keep the raw element text; no number parsing happens here.
        /// </summary>
        public string Latitude
        {
            get;
            set;
        }

        public string LocationCode
        {
            get;
            set;
        }

        public string Longitude
        {
            get;
            set;
        }

        public string Market
        {
            get;
            set;
        }

        public string Region
        {
            get;
            set;
        }

        public string RegionId
        {
            get;
            set;
        }

        /// <summary>
        /// StateProvince and AreaCode are matched only by their capitalized element names.
        /// </summary>
        public string StateProvince
        {
            get;
            set;
        }

        public string TimeZone
        {
            get;
            set;
        }
    }

	/// <summary>
	/// Static methods to retrieve IP location information for the local computer or any IP address.
	/// </summary>
    public static class IpLocator
    {
        /// <summary>
        /// Template name sent with each GeoBytes request.
        /// </summary>
        private const string theTemplateFilename = "xml.txt";
        private static string[] theHosts = { "checkip.dyndns.org", "www.geobytes.com", "ws.cdyne.com", "www.google.com" };

        /// <summary>
        /// The hosts the lookups call, in order: the current address page, the GeoBytes service,
        /// the Cdyne service and the name whose lookup shows a live DNS server. The first three
        /// may carry a port ("host:port").
        /// </summary>
        public static string[] Hosts
        {
            get { return theHosts; }
            // Any array is accepted. A shorter array makes the lookups that index past its end
            // fail inside their try blocks and return null or an empty string.
            set { theHosts = value; }
        }

		/// <summary>
		/// Returns the IP of the local computer.
		/// </summary>
		/// <returns></returns>
        public static string GetCurrentIp()
        {
            // A new WebClient is created per call, and nothing is cached between lookups.
            WebClient client = new WebClient();
            try
            {
                string pageText = client.DownloadString("http://" + Hosts[0] + "/");
                // The address follows this marker text and runs up to the closing body tag.
                int startIndex = pageText.IndexOf("Current IP Address:");

                if (startIndex >= 0)
                {
                    // Skips the 19-character marker plus the one character after it.
                    startIndex += 20;
                    int endIndex = pageText.IndexOf("</body>", startIndex);

                    // If the closing tag is missing, IndexOf gives -1 and the negative length
                    // makes Substring throw, so the catch returns an empty string.
                    return pageText.Substring(startIndex, endIndex - startIndex);
                }

                // An empty string covers both an absent marker and a failed request; callers
                // cannot tell the two apart.
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

		/// <summary>
		/// Retrieves an IpLocationDetails object containing information about
		/// the location of the user by resolving their IP address.
		/// </summary>
		/// <returns></returns>
        public static IpLocationDetails LookupCurrentIp()
        {
            WebClient client = new WebClient();
            
            try
            {
                byte[] results = client.DownloadData("http://" + Hosts[1] + "/IpLocator.htm?GetLocation&template=" + theTemplateFilename);

				// ProcessXmlResult itself returns null for unparsable XML, so null here covers
				// both network and parse failures.
				return ProcessXmlResult(results);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Retrieves an IpLocationDetails object containing information
		/// about the location of another IP address by resolving it.
		/// </summary>
		/// <param name="ipAddress">The IP address you wish to retrieve location information for.</param>
		/// <param name="serverType">The server type to use.</param>
		/// <returns></returns>
		public static IpLocationDetails LookupCustomIp(string ipAddress, IpServerType serverType)
		{
			try
			{
				// check if the client has an active connection, meaning a live DNS server is available
				Dns.GetHostEntry(Hosts[3]);

				string serverUrl = "";
				// Only GeoBytes and Cdyne set a URL; any other value leaves serverUrl empty.
				switch (serverType)
				{
					case IpServerType.GeoBytes:
						// ipAddress is appended exactly as given, without URL encoding.
						serverUrl = "http://" + Hosts[1] + "/IpLocator.htm?GetLocation&template=" + theTemplateFilename + "&IpAddress=" + ipAddress;
						break;
                    case IpServerType.Cdyne:
                        serverUrl = "http://" + Hosts[2] + "/ip2geo/ip2geo.asmx/ResolveIP?ipAddress=" + ipAddress + "&licenseKey=0";
                        break;
				}

				WebClient client = new WebClient();
				byte[] results = client.DownloadData(serverUrl);

				return ProcessXmlResult(results);
			}
			catch (Exception)
			{
				return null;
			}
		}

        private static IpLocationDetails ProcessXmlResult(byte[] results)
        {
            IpLocationDetails retValue = new IpLocationDetails();
            try
            {
                //Create an XML object
                XmlDocument xd = new XmlDocument();
                // With no resolver set, DTDs and external entities referenced by the reply are not
                // fetched.
                xd.XmlResolver = null;

                //Decode the results
                string xmlString = System.Text.Encoding.Default.GetString(results);
                // Malformed XML throws here, and the catch returns null instead of a partly filled
                // result.
                xd.LoadXml(xmlString);

                XmlNode xnRoot = xd.DocumentElement;
                // A root without children yields an IpLocationDetails whose properties are all
                // null.
                if (xnRoot != null && (xnRoot.HasChildNodes))
                {
                    // Resolve each child node.
                    for (int x = 0; x < xnRoot.ChildNodes.Count; x++)
                    {
                        // Only direct children of the root are matched, and names are compared
                        // case-sensitively.
                        if (xnRoot.ChildNodes[x].NodeType == XmlNodeType.Element)
                        {
                            // Unlisted element names are skipped. When a name repeats, the later
                            // element's text overwrites the earlier one.
                            switch (xnRoot.ChildNodes[x].Name)
                            {
                                case "IP":
                                    retValue.Ip = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "countryid":
                                    retValue.CountryId = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "country":
								case "Country":
                                    retValue.Country = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "fips":
                                    retValue.Fips = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "iso2":
                                    retValue.Iso2 = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "iso3":
                                    retValue.Iso3 = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "ison":
                                    retValue.Ison = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "internet":
                                    retValue.Internet = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "comment":
                                    retValue.Comment = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "regionid":
                                    retValue.RegionId = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "region":
                                    retValue.Region = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "code":
                                    retValue.Code = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "adm":
                                    retValue.Adm = xnRoot.ChildNodes[x].InnerText;
                                    break;

                                case "cityid":
                                    retValue.CityId = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "city":
								case "City":
                                    retValue.City = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "latitude":
								case "Latitude":
                                    retValue.Latitude = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "longitude":
								case "Longitude":
                                    retValue.Longitude = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "timezone":
                                    retValue.TimeZone = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "dmaid":
                                    retValue.DmaId = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "dma":
                                    retValue.Dma = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "market":
                                    retValue.Market = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "certainty":
								case "Certainty":
                                    retValue.Certainty = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "locationcode":
                                    retValue.LocationCode = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "ipaddress":
                                    retValue.IpAddress = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "StateProvince":
                                    retValue.StateProvince = xnRoot.ChildNodes[x].InnerText;
                                    break;

								case "AreaCode":
                                    retValue.AreaCode = xnRoot.ChildNodes[x].InnerText;
                                    break;
                            }
                        }
                    }
                }

                // This is returned even when no element matched, so a non-null result does not
                // mean any property is set.
                return retValue;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
