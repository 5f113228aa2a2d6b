// Stand-in for the Windows Bluetooth LE peripheral (Windows.Devices.Bluetooth and its GATT server,
// Windows.Foundation, Windows.Storage.Streams), which exists only on Windows. The default adapter
// supports Low Energy and both roles. Once advertising starts, one stand-in central (the tablet
// display in range) reads the characteristic once and subscribes to it; it prints every value it
// gets.

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>Holds an event's operation open until disposed.</summary>
    public sealed class Deferral : IDisposable
    {
        readonly Action _completed;

        internal Deferral(Action completed) => _completed = completed;

        public void Dispose() => _completed();
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    /// <summary>The bytes written, shown as the central prints them.</summary>
    sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        public override string ToString() => BitConverter.ToString(bytes).Replace('-', ' ');
    }

    public sealed class DataWriter : IDisposable
    {
        readonly List<byte> _bytes = new();

        public void WriteByte(byte value) => _bytes.Add(value);

        public IBuffer DetachBuffer()
        {
            ByteBuffer buffer = new(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success
    }

    public sealed class BluetoothAdapter
    {
        /// <summary>
        /// These are fixed at true in this stub; on Windows they report what the machine's radio
        /// supports.
        /// </summary>
        public bool IsLowEnergySupported => true;
        public bool IsCentralRoleSupported => true;
        public bool IsPeripheralRoleSupported => true;

        /// <summary>
        /// This stub always gives an adapter; on Windows the result is null when there is no
        /// Bluetooth adapter.
        /// </summary>
        public static Task<BluetoothAdapter?> GetDefaultAsync() => Task.FromResult<BluetoothAdapter?>(new BluetoothAdapter());
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        Read = 2,
        Notify = 16
    }

    public enum GattProtectionLevel
    {
        Plain
    }

    public enum GattServiceProviderAdvertisementStatus
    {
        Created,
        Stopped,
        Started,
        Aborted
    }

    public sealed class GattServiceProviderAdvertisingParameters
    {
        public bool IsConnectable { get; set; }
        public bool IsDiscoverable { get; set; }
    }

    public sealed class GattServiceProviderAdvertisementStatusChangedEventArgs
    {
        internal GattServiceProviderAdvertisementStatusChangedEventArgs(GattServiceProviderAdvertisementStatus status) => Status = status;

        public GattServiceProviderAdvertisementStatus Status { get; }
    }

    public sealed class GattServiceProviderResult
    {
        public BluetoothError Error { get; init; }
        public GattServiceProvider? ServiceProvider { get; init; }
    }

    public sealed class GattServiceProvider
    {
        public GattLocalService Service { get; } = new();
        public GattServiceProviderAdvertisementStatus AdvertisementStatus { get; private set; }
        public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs>? AdvertisementStatusChanged;

        /// <summary>
        /// The service UUID is ignored, and the result always carries a provider with Error left at
        /// Success; on Windows creation can fail with an error and no provider.
        /// </summary>
        public static Task<GattServiceProviderResult> CreateAsync(Guid serviceUuid) =>
            Task.FromResult(new GattServiceProviderResult { ServiceProvider = new GattServiceProvider() });

        /// <summary>The central in range connects as soon as the service is advertised.</summary>
        public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
        {
            // The advertising parameters are ignored here; on Windows IsConnectable and
            // IsDiscoverable shape the advertisement.
            SetStatus(GattServiceProviderAdvertisementStatus.Started);
            foreach (GattLocalCharacteristic characteristic in Service.Characteristics)
                Task.Run(() => characteristic.ConnectCentralAsync());
        }

        public void StopAdvertising() => SetStatus(GattServiceProviderAdvertisementStatus.Stopped);

        void SetStatus(GattServiceProviderAdvertisementStatus status)
        {
            AdvertisementStatus = status;
            AdvertisementStatusChanged?.Invoke(this, new GattServiceProviderAdvertisementStatusChangedEventArgs(status));
        }
    }

    public sealed class GattLocalService
    {
        internal List<GattLocalCharacteristic> Characteristics { get; } = new();

        public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid characteristicUuid, GattLocalCharacteristicParameters parameters)
        {
            // The characteristic UUID is ignored here; on Windows it is the identifier centrals
            // see for the characteristic.
            GattLocalCharacteristic characteristic = new(parameters);
            Characteristics.Add(characteristic);
            return Task.FromResult(new GattLocalCharacteristicResult { Characteristic = characteristic });
        }
    }

    public sealed class GattLocalCharacteristicParameters
    {
        public GattCharacteristicProperties CharacteristicProperties { get; set; }
        public GattProtectionLevel ReadProtectionLevel { get; set; }
        public string? UserDescription { get; set; }
    }

    public sealed class GattLocalCharacteristicResult
    {
        public BluetoothError Error { get; init; }
        public GattLocalCharacteristic? Characteristic { get; init; }
    }

    public sealed class GattSubscribedClient
    {
    }

    public sealed class GattClientNotificationResult
    {
    }

    public sealed class GattLocalCharacteristic
    {
        readonly List<GattSubscribedClient> _subscribedClients = new();

        internal GattLocalCharacteristic(GattLocalCharacteristicParameters parameters) => Parameters = parameters;

        internal GattLocalCharacteristicParameters Parameters { get; }
        public IReadOnlyList<GattSubscribedClient> SubscribedClients
        {
            get { lock (_subscribedClients) return _subscribedClients.ToArray(); }
        }

        public event TypedEventHandler<GattLocalCharacteristic, GattReadRequestedEventArgs>? ReadRequested;
        public event TypedEventHandler<GattLocalCharacteristic, object>? SubscribedClientsChanged;

        /// <summary>Each subscribed client gets the value; one result a client.</summary>
        public Task<IReadOnlyList<GattClientNotificationResult>> NotifyValueAsync(IBuffer value)
        {
            List<GattClientNotificationResult> results = new();
            foreach (GattSubscribedClient client in SubscribedClients)
            {
                Console.WriteLine($"BLE stand-in: central notified {value}");
                results.Add(new GattClientNotificationResult());
            }
            return Task.FromResult<IReadOnlyList<GattClientNotificationResult>>(results);
        }

        /// <summary>
        /// The stand-in central: a read that waits for the server's answer, deferred or not, then a
        /// subscription to notifications.
        /// </summary>
        internal async Task ConnectCentralAsync()
        {
            if (Parameters.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
            {
                GattReadRequestedEventArgs read = new();
                ReadRequested?.Invoke(this, read);
                Console.WriteLine($"BLE stand-in: central read {await read.AnswerAsync()}");
            }
            if (Parameters.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                lock (_subscribedClients) _subscribedClients.Add(new GattSubscribedClient());
                SubscribedClientsChanged?.Invoke(this, new object());
            }
        }
    }

    public sealed class GattReadRequestedEventArgs
    {
        readonly GattReadRequest _request = new();
        bool _deferred;
        readonly TaskCompletionSource<bool> _completed = new();

        public Deferral GetDeferral()
        {
            _deferred = true;
            return new Deferral(() => _completed.TrySetResult(true));
        }

        public Task<GattReadRequest> GetRequestAsync() => Task.FromResult(_request);

        /// <summary>The value the server responded with, once the handler (and its deferral) is done.</summary>
        internal async Task<IBuffer?> AnswerAsync()
        {
            if (_deferred) await _completed.Task;
            return _request.Value;
        }
    }

    public sealed class GattReadRequest
    {
        internal IBuffer? Value { get; private set; }

        public void RespondWithValue(IBuffer value) => Value = value;
    }
}
