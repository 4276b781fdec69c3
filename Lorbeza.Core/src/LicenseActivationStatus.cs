namespace Lorbeza.Core;

/// <summary>Результат активации лицензии.</summary>
public enum LicenseActivationStatus
{
    /// <summary>Лицензия выдана, это устройство записано.</summary>
    Active,

    /// <summary>Пустой, битый или ненастоящий ключ.</summary>
    InvalidKey,

    /// <summary>Лицензия закончилась.</summary>
    Expired,

    /// <summary>Исчерпан лимит устройств для этого ключа.</summary>
    DeviceLimit,

    /// <summary>Сервер не ответил.</summary>
    ServerUnavailable,

    /// <summary>Ответ сервера не разобран.</summary>
    Unknown,
}
