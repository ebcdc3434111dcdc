/*
 * Declares two disposable connection contracts with the same members. Text messages and
 * PluginConnectionState changes arrive as events, connecting is awaited, disconnecting is
 * synchronous, and MatchesId compares an id string.
 */
using IxriNex.Plugins.Core;
using System;
using System.Threading.Tasks;

namespace IxriNex.Interfaces
{
    internal interface IConnection : IDisposable
    {
        event Action<string> MessageReceived;
        event Action<PluginConnectionState> ConnectionStateChanged;

        PluginConnectionState ConnectionState { get; }

        bool IsConnected { get; }

        Task ConnectAsync();

        void Disconnect();

        bool MatchesId(string myId);
    }

    internal interface IManagedConnection : IDisposable
    {
        event Action<string> MessageReceived;
        event Action<PluginConnectionState> ConnectionStateChanged;

        PluginConnectionState ConnectionState { get; }

        bool IsConnected { get; }

        Task ConnectAsync();

        void Disconnect();

        bool MatchesId(string myId);

        /// <summary>
        /// StopAsync is the only member IManagedConnection has beyond what IConnection declares.
        /// </summary>
        Task StopAsync();
    }
}
