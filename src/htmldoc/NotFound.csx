<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8">
    <title>404 - Not Found</title>
</head>
<body>
    <h1>404 - Not Found</h1>
    <p>El cliente o recurso solicitado no se encuentra registrado en el servicio de enrutamiento.</p>
</body>
</html>
