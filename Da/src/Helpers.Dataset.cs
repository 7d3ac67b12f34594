using System;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class Helpers
    {
        /// <summary>Elmish commands beside those of Elmish.Cmd.</summary>
        public static class Cmd
        {
            /// <summary>
            /// Runs the task; its Ok value becomes ofOk's message, its Error value ofError's, and an
            /// exception ofExn's.
            /// </summary>
            public static FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>> OfTaskResult<TOk, TErr, TMsg>(
                FSharpFunc<Unit, Task<FSharpResult<TOk, TErr>>> task,
                FSharpFunc<TOk, TMsg> ofOk,
                FSharpFunc<TErr, TMsg> ofError,
                FSharpFunc<Exception, TMsg> ofExn)
            {
                return global::Elmish.Cmd.OfAsync.either(
                    FuncConvert.FromFunc<Unit, FSharpAsync<FSharpResult<TOk, TErr>>>(_ => FSharpAsync.AwaitTask(task.Invoke(null))),
                    null,
                    FuncConvert.FromFunc<FSharpResult<TOk, TErr>, TMsg>(result => result.IsOk ? ofOk.Invoke(result.ResultValue) : ofError.Invoke(result.ErrorValue)),
                    ofExn);
            }
        }
    }
}
