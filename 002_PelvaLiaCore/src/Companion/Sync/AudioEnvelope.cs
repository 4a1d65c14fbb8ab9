namespace PelvaLia.Core.Companion.Sync;
