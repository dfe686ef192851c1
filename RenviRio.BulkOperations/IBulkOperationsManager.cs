/*
 * Declares the bulk-operation entry points: validating a bulk file stream, running it
 * asynchronously with cancellation, raising per-step progress events and skipping the next step.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RenviRio.BulkOperations.DataModels;

namespace RenviRio.BulkOperations
{
    public interface IBulkOperationsManager
    {
        ParseAndValidateResult ParseAndValidateBulkFile(Stream zipStream);

        Task<ParseAndValidateResult> ExecuteBulkUpdate(Stream zipStream, CancellationToken cancellationToken);

        event EventHandler<StepUpdateEvent> BulkUpdateProgressEvent;

        void SkipNextStep();
    }
}
