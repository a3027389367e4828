Catalogue.Site.Build(args).Run();
