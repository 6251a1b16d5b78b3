namespace GmailBackupTool.Common.Helpers
{
    /// <summary>Outcome of an operation: success, or failure with a message for the user.</summary>
    public class Result
    {
        /// <summary>
        /// The constructor is protected, so instances come only from Ok, Fail or the generic
        /// subclass.
        /// </summary>
        protected Result(bool isSuccess, string errorMessage)
        {
            IsSuccess = isSuccess;
            ErrorMessage = errorMessage;
        }

        public bool IsSuccess { get; }
        public bool IsFailure => !IsSuccess;
        public string ErrorMessage { get; }

        /// <summary>
        /// Ok always carries a null ErrorMessage. Fail stores whatever message it is given,
        /// including null.
        /// </summary>
        public static Result Ok() => new Result(true, null);
        public static Result Fail(string errorMessage) => new Result(false, errorMessage);
    }

    /// <summary>Outcome of an operation that yields a value on success.</summary>
    public class Result<T> : Result
    {
        private Result(bool isSuccess, T value, string errorMessage) : base(isSuccess, errorMessage)
        {
            Value = value;
        }

        public T Value { get; }

        public static Result<T> Ok(T value) => new Result<T>(true, value, null);
        /// <summary>
        /// 'new' hides the base Fail so that Result&lt;T&gt;.Fail returns Result&lt;T&gt;. On
        /// failure, Value is default(T).
        /// </summary>
        public static new Result<T> Fail(string errorMessage) => new Result<T>(false, default, errorMessage);
    }
}
