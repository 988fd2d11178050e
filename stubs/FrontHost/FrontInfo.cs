// Stand-in for the front host (not the real one): the host data that front.json holds.
using Resto.Front.Api.Data.Organization;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FrontHost
{
    public class FrontInfo
    {
        public Restaurant Restaurant { get; set; }
        public TerminalsGroup TerminalsGroup { get; set; }
        public Terminal Terminal { get; set; }
        public TerminalSettings TerminalSettings { get; set; }
        public string ServerUrl { get; set; }
        public string ApplicationVersion { get; set; }
        public List<string> SupportedApiVersions { get; set; }
        public string ApiVersion { get; set; }
    }

    public class Currency : ICurrency
    {
        public string ShortName { get; set; }
    }

    public class Restaurant : IRestaurant
    {
        public Guid DepartmentId { get; set; }
        public string Name { get; set; }
        public int? CrmId { get; set; }
        public string LegalName { get; set; }
        public Currency Currency { get; set; }
        ICurrency IRestaurant.Currency => Currency;
        public string CompanyName { get; set; }
        public string IikoUid { get; set; }
        public string DepartmentCode { get; set; }
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ServiceModes ServiceMode { get; set; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class TerminalSettings : IHostTerminalSettings
    {
        public bool IsMainTerminal { get; set; }
        public string Culture { get; set; }
        public CultureInfo UICulture => new CultureInfo(Culture);
    }
}
