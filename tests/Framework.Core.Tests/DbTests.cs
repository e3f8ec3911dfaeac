/*
 * Tests the dynamic DbContext, the repository that hands out contexts, and DBRecordUpdater. The
 * first two tests use the TestDb of the test app with its Tag and Note tables. Order and Line are
 * plain classes used only by the Sync test, which compares an edited object graph into a stored
 * one without any database.
 */
using Framework.Core.DB;
using Framework.Core.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Framework.Core.Tests;

public class DbTests
{
    class Order
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public LngString? Title { get; set; }
        /// <summary>
        /// Lines starts as an empty list, so Sync sees a loaded list unless a test sets it to null.
        /// </summary>
        public List<Line> Lines { get; set; } = new();
    }

    class Line
    {
        public int Id { get; set; }
        public int Qty { get; set; }
    }

    [Fact]
    public async Task DynamicTables_AreCreatedWithSeedData_AndALngStringRoundTripsThroughItsJsonColumn()
    {
        var app = TestApp.CreateBuilder().BuildDb();
        await using var scope = app.Scope();
        var db = scope.ServiceProvider.GetRequiredService<TestDb>();
        // The Tag table already holds the seeded row when the test starts, and it is named Tags.
        Assert.Equal("seeded", db.GetTbl<Tag>().Single().Name);
        Assert.Equal("Tags", db.Model.FindEntityType(typeof(Tag))!.GetTableName());

        var title = new LngString("Hello");
        title["de"] = "Hallo";
        db.GetTbl<Note>().Add(new Note { Title = title });
        await db.SaveChangesAsync();
        // Clearing the tracker makes the next query build a new Note from the stored column, so
        // the assertion tests the JSON round trip and not the cached instance.
        db.ChangeTracker.Clear();

        var note = await db.GetTbl<Note>().SingleAsync();
        Assert.Equal(title, note.Title);
        // a change inside the object is seen by its comparer
        note.Title!["fr"] = "Bonjour";
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();
        Assert.Equal("Bonjour", (await db.GetTbl<Note>().SingleAsync()).Title!["fr"]);
    }

    [Fact]
    public async Task DbRepo_HasOneHolderPerContextType_WhileOtherTypesAreServed()
    {
        var app = TestApp.CreateBuilder().Build();
        app.Services.SeedDb<TestDb>(db => db.Add(new Tag { Id = 2, Name = "more" }));
        var repo = app.Services.GetRequiredService<IDbRepository<TestDb>>();
        var dynRepo = app.Services.GetRequiredService<IDbRepository<DynamicDbContext>>();

        // While this holder of the TestDb repository is alive, a second GetCtx is still pending
        // after 100 ms. The DynamicDbContext repository meanwhile hands out its own context, which
        // sees both Tag rows, the seeded one and the one with Id 2. Only disposing the first
        // holder lets the waiter finish.
        var holder = await repo.GetCtx();
        Assert.Equal(2, await holder.DB.GetTbl<Tag>().CountAsync());
        var waiter = repo.GetCtx();
        await Task.Delay(100);
        Assert.False(waiter.IsCompleted);

        // The five-second WaitAsync makes the test fail rather than hang if the other context type
        // were blocked too.
        using (var inner = await dynRepo.GetCtx().WaitAsync(TimeSpan.FromSeconds(5)))
            Assert.Equal(2, await inner.DB.GetTbl<Tag>().CountAsync());
        Assert.False(waiter.IsCompleted);
        holder.Dispose();
        (await waiter.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
    }

    [Fact]
    public void Sync_CopiesValues_AndReportsChangedAddedAndRemoved()
    {
        var stored = new Order { Id = 1, Name = "a", Title = "t", Lines = { new Line { Id = 1, Qty = 1 }, new Line { Id = 2, Qty = 2 }, new Line { Id = 3, Qty = 3 } } };
        var edited = new Order { Id = 9, Name = "b", Title = "t2", Lines = { new Line { Id = 1, Qty = 5 }, new Line { Qty = 4 } } };
        var oldLines = stored.Lines.ToArray();

        var upd = new DBRecordUpdater();
        Assert.True(upd.Sync(edited, stored));

        Assert.Equal((1, "b", "t2"), (stored.Id, stored.Name, stored.Title!.Text));
        Assert.NotSame(edited.Title, stored.Title);
        Assert.Equal([5, 4], stored.Lines.Select(x => x.Qty));
        Assert.Same(oldLines[0], stored.Lines[0]);
        Assert.Equal([stored, oldLines[0]], upd.Changed);
        Assert.Equal([edited.Lines[1]], upd.Added);
        Assert.Equal([oldLines[1], oldLines[2]], upd.Removed);

        // Graphs with equal values yield false: nothing changed.
        Assert.False(new DBRecordUpdater().Sync(new Order { Id = 1, Name = "b", Title = "t2", Lines = { new Line { Id = 1, Qty = 5 } } },
                                                new Order { Id = 1, Name = "b", Title = "t2", Lines = { new Line { Id = 1, Qty = 5 } } }));

        // an edited list set to null removes the stored items; a stored list not loaded takes the edited one
        upd = new DBRecordUpdater();
        Assert.True(upd.Sync(new Order { Id = 1, Name = "b", Title = "t2", Lines = null! }, stored));
        Assert.Empty(stored.Lines);
        // Removed lists what stored held at that point, including the added line, which Sync had
        // inserted as the edited object itself rather than a copy.
        Assert.Equal([oldLines[0], edited.Lines[1]], upd.Removed);
        upd = new DBRecordUpdater();
        Assert.True(upd.Sync(edited, new Order { Id = 1, Name = "b", Title = "t2", Lines = null! }));
        // Even into an unloaded list, only the line without an id counts as added; the line with
        // Id 1 does not.
        Assert.Equal([edited.Lines[1]], upd.Added);
    }
}
