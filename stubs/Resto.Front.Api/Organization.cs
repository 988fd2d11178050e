// Stand-in for the front host's plug-in SDK (not the real one): the host data that IikoHelper reads.
using System;
using System.Globalization;

namespace Resto.Front.Api.Data.Organization
{
    [Flags]
    public enum ServiceModes
    {
        None = 0,
        NoGuestAccounts = 1,
        NoPreparingState = 2,
        NoTransportState = 4,
        NoWarehouse = 8
    }

    public interface ICurrency
    {
        string ShortName { get; }
    }

    public interface IRestaurant
    {
        Guid DepartmentId { get; }
        string Name { get; }
        int? CrmId { get; }
        string LegalName { get; }
        ICurrency Currency { get; }
        string CompanyName { get; }
        string IikoUid { get; }
        string DepartmentCode { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
        ServiceModes ServiceMode { get; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }
        CultureInfo UICulture { get; }
    }
}
