/*
 * Exercises the async building blocks the scene code relies on: attached delegating operations,
 * the operation queue, single-count executors and the read/write task queue. The first three tests
 * use start factories that throw or return already finished operations, so each status is checked
 * right after the call. The task-queue tests instead block in WaitAll until every operation has
 * completed, then check results and order. They then shut the queue down and assert that this
 * finishes within five seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;

namespace Scene.Tests.Common
{
    public class AsyncTests
    {
        /// <summary>
        /// The pattern of ServerService.AuthExecutor and the sync logics: an outer operation handed
        /// to callers follows the inner one it is attached to.
        /// </summary>
        [Theory]
        [InlineData(AsyncOperationStatus.Succeeded)]
        [InlineData(AsyncOperationStatus.Failed)]
        [InlineData(AsyncOperationStatus.Canceled)]
        public void DelegatingOperation_TakesInnerOutcome_AndCompletesOnce(AsyncOperationStatus outcome)
        {
            var inner = new DelegatingAsyncOperation<int>();
            // Attach makes outer follow inner, so only inner is completed below and every
            // assertion on outer checks what was carried over.
            var outer = new DelegatingAsyncOperation<int>().Attach(inner);
            int completed = 0;
            // Counting calls rather than setting a flag lets the test prove Completed fires
            // exactly once, even after the later attempts to finish outer again.
            outer.Completed += () => completed++;
            Assert.False(outer.Status.IsCompleted());
            Assert.Equal(0, completed);

            var error = new InvalidOperationException("server down");
            if (outcome == AsyncOperationStatus.Succeeded)
            {
                inner.Succeeded(42);
            }
            else if (outcome == AsyncOperationStatus.Failed)
            {
                inner.Failed(error);
            }
            else
            {
                inner.Canceled();
            }

            Assert.Equal(outcome, outer.Status);
            // A non-succeeded outcome leaves Result at default(int), 0, and only Failed carries
            // the exception, so a canceled outer must report null for Error.
            Assert.Equal(outcome == AsyncOperationStatus.Succeeded ? 42 : 0, outer.Result);
            Assert.Same(outcome == AsyncOperationStatus.Failed ? error : null, outer.Error);
            Assert.Equal(1, completed);
            // A finished operation stays as it is, and a late subscriber is called at once.
            Assert.False(outer.Succeeded(7));
            Assert.False(outer.Failed(error));
            Assert.Equal(outcome, outer.Status);
            bool late = false;
            // Subscribing after completion runs the handler synchronously, so late is already true
            // on the next line without any waiting.
            outer.Completed += () => late = true;
            Assert.True(late);
            Assert.Equal(1, completed);
        }

        /// <summary>
        /// ServerService queues each request through a factory that can throw, e.g. on a malformed
        /// server address: that request fails and its slot goes to the next one.
        /// </summary>
        [Fact]
        public void AsyncOperationQueue_FailsARequestWhoseStartThrows_AndRunsTheNext()
        {
            // Built with 1, so if the throwing start kept its place, the second request could not
            // start and its Result would not be 5.
            var queue = new AsyncOperationQueue(1);
            var error = new UriFormatException("bad server address");
            // The factory's exception does not reach the caller: Queue returns an operation that
            // is already Failed and carries that exact instance.
            var failed = queue.Queue<int>(() => { throw error; }, TaskPriority.Normal);
            Assert.Equal(AsyncOperationStatus.Failed, failed.Status);
            Assert.Same(error, failed.Error);
            var next = queue.Queue<int>(() => CompletedOperation<int>.Succeeded(5), TaskPriority.Normal);
            Assert.Equal(5, next.Result);
        }

        /// <summary>
        /// Test executor whose DoBegin hands the count to the swappable Start delegate, so each
        /// test decides per call whether starting throws or succeeds.
        /// </summary>
        private class CountExecutor : SingleCountAsyncExecutor<int>
        {
            public Func<int, IRxAsyncOperation<int>> Start;

            public CountExecutor() : base(true)
            {
            }

            protected override IRxAsyncOperation<int> DoBegin(int count, TaskPriority priority)
            {
                return Start(count);
            }
        }

        /// <summary>
        /// A folder's upload and populate executors start the model's work, which throws once the
        /// core service has stopped: that request fails, and a later one starts afresh.
        /// </summary>
        [Fact]
        public void SingleCountExecutor_FailsARequestWhoseStartThrows_AndStartsTheNext()
        {
            var executor = new CountExecutor();
            var error = new InvalidOperationException("Not started");
            executor.Start = c => { throw error; };
            // Begin without a count still goes through DoBegin, so the throwing Start turns this
            // request into a failed operation.
            var first = executor.Begin(TaskPriority.Normal);
            Assert.Equal(AsyncOperationStatus.Failed, first.Status);
            Assert.Same(error, first.Error);
            // Start now echoes its count, so a result of 5 shows the count passed to Begin reaches
            // DoBegin and that the earlier failure left the executor able to start again.
            executor.Start = c => CompletedOperation<int>.Succeeded(c);
            Assert.Equal(5, executor.Begin(5, TaskPriority.Normal).Result);
        }

        /// <summary>
        /// Waits up to ten seconds per operation; an operation that already finished signals at
        /// once because late Completed subscribers are called on subscribe.
        /// </summary>
        private static void WaitAll(IEnumerable<IRxAsyncOperation> ops)
        {
            foreach (var op in ops)
            {
                using (var done = new ManualResetEventSlim())
                {
                    op.Completed += done.Set;
                    Assert.True(done.Wait(10000), "operation did not complete: " + op);
                }
            }
        }

        [Fact]
        public void ReadWriteTaskQueue_RunsHigherPriorityFirst_InQueueOrderWithinALevel()
        {
            var queue = new ReadWriteTaskQueue("test", 0, ThreadPriority.Normal, ThreadPriority.Normal);
            try
            {
                var order = new List<string>();
                // Tasks run off the test thread, so appends to order are locked; each returns 0
                // only because the queue takes a Func.
                Func<string, Func<int>> task = name => () => { lock (order) order.Add(name); return 0; };
                // Holding writes until all four are queued is what makes priority decide the
                // order; otherwise "low" could start before the others were queued.
                queue.SuspendWrite();
                var ops = new List<IRxAsyncOperation>
                {
                    queue.QueueWrite(task("low"), "low", TaskPriority.Low),
                    queue.QueueWrite(task("normal"), "normal", TaskPriority.Normal),
                    queue.QueueWrite(task("high1"), "high1", TaskPriority.High),
                    queue.QueueWrite(task("high2"), "high2", TaskPriority.High),
                };
                queue.ResumeWrite();
                WaitAll(ops);
                // High runs before Normal before Low, and the two High tasks keep the order they
                // were queued in.
                Assert.Equal(new[] { "high1", "high2", "normal", "low" }, order);
            }
            finally
            {
                Assert.True(queue.Shutdown(5000));
            }
        }

        [Fact]
        public void ReadWriteTaskQueue_FailsTheOperationOfAThrowingTask_AndCancelsAfterShutdown()
        {
            var queue = new ReadWriteTaskQueue("test", 1, ThreadPriority.Normal, ThreadPriority.Normal);
            var error = new InvalidOperationException("disk full");
            // A throwing read task fails only its own operation; the write queued after it still
            // runs and yields 5.
            var failing = queue.QueueRead<int>(() => { throw error; }, "failing", TaskPriority.Normal);
            var next = queue.QueueWrite(() => 5, "next", TaskPriority.Normal);
            WaitAll(new IRxAsyncOperation[] { failing, next });
            Assert.Equal(AsyncOperationStatus.Failed, failing.Status);
            Assert.Same(error, failing.Error);
            Assert.Equal(5, next.Result);

            Assert.True(queue.Shutdown(5000));
            bool ran = false;
            // After Shutdown a queued task never runs: the returned operation is already Canceled,
            // so its status is read without waiting.
            var late = queue.QueueWrite(() => ran = true, "late", TaskPriority.High);
            Assert.Equal(AsyncOperationStatus.Canceled, late.Status);
            Assert.False(ran);
        }
    }
}
