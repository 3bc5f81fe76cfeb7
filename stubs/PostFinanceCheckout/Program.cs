// Stand-in for the PostFinance Checkout REST API (no real payments): starts the loopback server
// configured in appsettings.json (section "PostFinanceStub").
PostFinanceCheckout.Stub.StubServer.Build(args).Run();
