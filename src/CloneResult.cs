using System;
using System.Collections.Generic;
using DiskCloner.Rescue;

namespace DiskCloner
{
    /// <summary>
    /// Состояние координации между движком и окном.
    /// Включает ожидание переподключения диска.
    /// </summary>
    public sealed partial class CloneProgressState
    {
        public long BytesCopied;
        public long PlannedBytes;
        public double SpeedMBs;
        public volatile bool Waiting;        // движок ждёт переподключения диска
        public volatile bool CanWait;        // окно предложит "Ждать переподключения" при ошибке
        public bool ResumeRequested;         // пользователь выбрал: ждать дальше
        public volatile int VerifyDone;      // этап «контроль целостности»: готово регионов
        public volatile int VerifyTotal;     // всего регионов для контроля
        public string Phase = "copy";        // copy | verify
        public string Note = "";
    }

    /// <summary>Результат клонирования: успех / причина срыва / показатели.</summary>
    public sealed class CloneResult
    {
        public bool Success;
        public bool Cancelled;
        public bool TailTolerated;           // битый хвост в конце диска был допущен
        public long BadSectorBytes;          // сколько байт источника не удалось прочитать
        public List<BadRegion> BadRegions = new List<BadRegion>();   // регионы с ошибками чтения
        public bool Verified;                // контроль целостности пройден
        public int VerifiedRegions;          // сколько регионов проверено
        public bool GptAdapted;              // адаптация таблицы разделов под новый размер диска
        public string GptNote = "";
        public bool IdentityRegenerated;     // идентичность тома перегенерирована
        public IdentityResult Identity;      // результат перезаписи идентичности
        public string IdentityNote = "";
        public bool SmartUsed;
        public long PlannedBytes;
        public long SkippedBytes;
        public double ElapsedSeconds;
        public double AverageMBs;
        public long CopiedBytes;
        public bool Resumed;
        public long ResumedFromBytes;
        public int WriteShrinkEvents;
        public int ReconnectEvents;
        public string ErrorMessage = "";

        public string LayoutNote = "";
        public string PlanNote = "";         // сообщение о плане разделов
        public string ResumeNote = "";       // сообщение о возобновлении
    }

    /// <summary>Параметры движка.</summary>
    internal sealed class CloneOptions
    {
        public string JournalDir;            // где лежит журнал
        public bool Resume;                  // перезапуск с сохранённой позиции
        public string SourceId = "";         // идентификатор источника
        public string TargetId = "";         // идентификатор приёмника
        public Func<DiskIo> ReopenTarget;    // фабрика переоткрытия приёмника
        public double ReconnectWaitSeconds = 600;  // сколько ждать пропавший диск
        public int SleepMsBase = 250;        // пауза при ошибке чтения
        public int PollMs = 2000;            // как часто проверять наличие приёмника во время ожидания
        public Action<long, int> WriteFaultInjector;   // (offset,count) -> бросить исключение для тестов глюков записи
    }
}
