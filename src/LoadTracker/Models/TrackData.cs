namespace LoadTracker.Models;

/// <summary>
/// Load figures one tracking agent reports for one host. As a record it compares by value across
/// all properties. Memory sizes are in bytes and response time is in milliseconds.
/// </summary>
public record TrackData
{
    /// <summary>
    ///     Загрузка процессора в процентах
    /// </summary>
    public float CPUUsedPercent { get; set; }

    /// <summary>
    ///     Всего оперативной памяти в байтах
    /// </summary>
    public long TotalMemory { get; set; }

    /// <summary>
    ///     Доступная для использования память в байтах.
    /// </summary>
    public long AvailableMemory { get; set; }

    /// <summary>
    ///     Количество запросов в очереди.
    /// </summary>
    public uint ReferenceCount { get; set; }

    /// <summary>
    ///     Время отклика в миллисекундах.
    /// </summary>
    public uint ResponseTime { get; set; }

    /// <summary>
    ///     Сколько памяти занимает loodsman.
    /// </summary>
    public long WelletecAppMemorySize { get; set; }

    /// <summary>
    ///     Ошибки при тестировании данных хоста.
    /// </summary>
    public string ErrorMessage { get; set; } = null!;

    /// <summary>
    ///     Был ли получен ответ выполнены ли запросы без какой либо ошибки.
    /// </summary>
    public bool IsAnswer { get; set; }
}
