/*
 * Contract for managing a plugin instance by path and version: starting it, reporting the highest
 * version found, and passing it new config.
 */
using System;
using System.Collections.Generic;

namespace Get.Front.SamplePlugin.Abstractions
{
    public interface IPluginInstanceHandler : IDisposable
    {
        string InstancePath { get; set; }
        Version InstanceVersion { get; set; }

        bool TryStartInstance();
        KeyValuePair<string, Version>? GetMaxVersionInstanceInfo();
        void UpdateConfig(string newConfig);
    }
}
