namespace Lorbeza.App;

/// <summary>Статус лицензии.</summary>
public enum LicenseStatus
{
    /// <summary>До первой активации.</summary>
    None,

    /// <summary>Лицензия активна.</summary>
    Active,

    /// <summary>Работа без связи с сервером лицензий.</summary>
    Offline,

    /// <summary>Активация ожидает подтверждения.</summary>
    Pending,

    /// <summary>Ключ отсутствует или недействителен — функции закрыты.</summary>
    Invalid,

    /// <summary>Срок подписки истёк.</summary>
    Expired,

    /// <summary>Превышен лимит устройств.</summary>
    LimitReached,
}
