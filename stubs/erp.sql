-- Stand-in schema of the restaurant ERP's database (not the real one), with demo data for Veldatix CHEF Mobile.
-- Only the tables and columns that the app's SQL names. Load as root: mariadb < erp.sql
DROP DATABASE IF EXISTS veldatix;
CREATE DATABASE veldatix CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'chef'@'localhost' IDENTIFIED BY 'chef';
CREATE USER IF NOT EXISTS 'chef'@'127.0.0.1' IDENTIFIED BY 'chef';
ALTER USER 'chef'@'localhost' IDENTIFIED BY 'chef';
ALTER USER 'chef'@'127.0.0.1' IDENTIFIED BY 'chef';
GRANT ALL PRIVILEGES ON veldatix.* TO 'chef'@'localhost';
GRANT ALL PRIVILEGES ON veldatix.* TO 'chef'@'127.0.0.1';
USE veldatix;

CREATE TABLE configuracoes (
  idConfiguracao INT AUTO_INCREMENT PRIMARY KEY,
  grupo VARCHAR(50) NOT NULL,
  chave VARCHAR(50) NOT NULL,
  valor VARCHAR(255) NULL
);

CREATE TABLE composicao (
  idComposto BIGINT NOT NULL,
  idComponente BIGINT NOT NULL,
  qtde DECIMAL(15,4) NULL,
  PRIMARY KEY (idComposto, idComponente)
);

CREATE TABLE grupo_produtos (
  idgrupoProduto INT PRIMARY KEY,
  descricao VARCHAR(60) NULL,
  tipo CHAR(1) NULL DEFAULT 'P',
  tpRestaurante CHAR(1) NOT NULL DEFAULT 'N',
  tpFracionado CHAR(1) NOT NULL DEFAULT 'N',
  comissaoVenda DECIMAL(7,2) NULL,
  fabricante INT NOT NULL DEFAULT 0,
  impressora VARCHAR(60) NULL,
  ipImpressora VARCHAR(60) NULL
);

CREATE TABLE produtos (
  idProduto BIGINT PRIMARY KEY,
  idgrupoProduto INT NOT NULL,
  nome VARCHAR(120) NULL,
  descricao VARCHAR(255) NULL,
  referencia VARCHAR(30) NULL,
  un VARCHAR(6) NULL,
  codBarras VARCHAR(20) NULL,
  tpManufatura CHAR(1) NULL,
  cstICMS VARCHAR(3) NULL,
  pICMS DECIMAL(7,2) NULL,
  valCompra DECIMAL(15,4) NULL,
  valAquisicao DECIMAL(15,4) NULL,
  custo DECIMAL(15,4) NULL,
  valVenda DECIMAL(15,4) NOT NULL DEFAULT 0,
  localizacao VARCHAR(60) NULL,
  tpOpcional CHAR(1) NOT NULL DEFAULT 'N',
  `status` CHAR(1) NOT NULL DEFAULT 'A'
);

CREATE TABLE produtos_estoque (
  idProduto BIGINT NOT NULL,
  idEstoque INT NOT NULL DEFAULT 1,
  estoque DECIMAL(15,4) NULL,
  PRIMARY KEY (idProduto, idEstoque)
);

CREATE TABLE tabela_precos (
  idTabelaPreco INT PRIMARY KEY,
  `status` CHAR(1) NOT NULL DEFAULT 'A',
  nome VARCHAR(60) NULL,
  descricao VARCHAR(255) NULL
);

CREATE TABLE precos (
  idTabelaPreco INT NOT NULL,
  idProduto BIGINT NOT NULL,
  valVenda DECIMAL(15,4) NULL,
  qtde INT NULL,
  PRIMARY KEY (idTabelaPreco, idProduto)
);

CREATE TABLE pessoas (
  idPessoa INT PRIMARY KEY,
  razaoSocial VARCHAR(120) NULL,
  comissaoVenda DECIMAL(7,2) NULL
);

CREATE TABLE acesso_operadores (
  idOperador INT PRIMARY KEY,
  login VARCHAR(30) NOT NULL,
  `status` INT NOT NULL DEFAULT 0
);

CREATE TABLE setores_por_operador (
  idSetorOperador INT AUTO_INCREMENT PRIMARY KEY,
  idOperador INT NOT NULL,
  idPessoa INT NOT NULL,
  senhaMobile VARCHAR(30) NULL
);

-- mesas (tipo 0) and contas (tipo 1); idVenda = the open sale, anexadaA = the mesa it is joined to
CREATE TABLE qmc (
  idQmc INT PRIMARY KEY,
  tipo INT NOT NULL DEFAULT 0,
  codMesaConta VARCHAR(20) NOT NULL,
  idVenda BIGINT NULL,
  anexadaA INT NULL
);

CREATE TABLE vendas (
  idVenda BIGINT PRIMARY KEY,
  idCliente INT NULL,
  razaoSocial VARCHAR(120) NULL,
  idVendedor INT NULL,
  idPlanoVenda INT NULL,
  `status` CHAR(1) NULL DEFAULT 'A',
  dtVenda DATE NULL,
  hrVenda TIME NULL,
  dtAbertura DATE NOT NULL DEFAULT (CURRENT_DATE),
  hrAbertura TIME NOT NULL DEFAULT (CURRENT_TIME),
  idQmc INT NULL,
  vTotal DECIMAL(15,4) NOT NULL DEFAULT 0
);

CREATE TABLE itens_vendas (
  idVenda BIGINT NOT NULL,
  idItem INT NOT NULL,
  idPizza INT NOT NULL DEFAULT 0,
  idProduto BIGINT NOT NULL,
  idTabelaPreco INT NULL,
  qtde DECIMAL(15,4) NOT NULL DEFAULT 0,
  custoUn DECIMAL(15,4) NOT NULL DEFAULT 0,
  valUn DECIMAL(15,4) NOT NULL DEFAULT 0,
  vDesconto DECIMAL(15,4) NOT NULL DEFAULT 0,
  vTotal DECIMAL(15,4) NOT NULL DEFAULT 0,
  dtInclusao DATE NULL,
  nome VARCHAR(120) NULL,
  un VARCHAR(6) NULL,
  vAcrescimo DECIMAL(15,4) NOT NULL DEFAULT 0,
  vAquisicao DECIMAL(15,4) NOT NULL DEFAULT 0,
  cstICMS VARCHAR(3) NULL,
  pICMS DECIMAL(7,2) NOT NULL DEFAULT 0,
  tipo CHAR(1) NULL DEFAULT 'P',
  idEstoque INT NULL,
  cancelado CHAR(1) NULL DEFAULT 'N',
  pAcrescimo DECIMAL(15,4) NOT NULL DEFAULT 0,
  pDesconto DECIMAL(15,4) NOT NULL DEFAULT 0,
  vSubTotal DECIMAL(15,4) NOT NULL DEFAULT 0,
  obs VARCHAR(255) NULL,
  idVendedor INT NULL,
  pComissaoVendedor DECIMAL(7,2) NOT NULL DEFAULT 0,
  vinculo INT NULL,
  PRIMARY KEY (idVenda, idItem)
);

CREATE TABLE contas (
  idConta INT AUTO_INCREMENT PRIMARY KEY,
  tpOrigem CHAR(3) NULL,
  idOrigem BIGINT NULL,
  valor DECIMAL(15,4) NOT NULL DEFAULT 0
);

CREATE TABLE mensagem_caixa (
  idMensagemCaixa INT AUTO_INCREMENT PRIMARY KEY,
  `status` CHAR(1) NOT NULL DEFAULT 'A',
  idCriador INT NOT NULL,
  idOperador INT NOT NULL,
  dtLancamento DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  dtLeitura DATETIME NULL,
  obs TEXT NULL
);

CREATE TABLE produtos_opcionais (
  idProduto BIGINT NOT NULL,
  idOpcional BIGINT NOT NULL,
  PRIMARY KEY (idProduto, idOpcional)
);

CREATE TABLE tamanho (
  idTamanho INT PRIMARY KEY,
  nome VARCHAR(30) NULL,
  qtdeFatias INT NULL,
  qtdeSabores INT NULL
);

CREATE TABLE produtos_tamanho (
  idProduto BIGINT NOT NULL,
  idTamanho INT NOT NULL,
  valor DECIMAL(15,4) NOT NULL DEFAULT 0,
  PRIMARY KEY (idProduto, idTamanho)
);

CREATE TABLE produtos_imagem (
  idProduto BIGINT PRIMARY KEY,
  base64 LONGTEXT NULL
);

CREATE TABLE impressao_cozinhas (
  idImpressaoCozina BIGINT PRIMARY KEY,
  fabricante INT NULL,
  impressora VARCHAR(60) NULL,
  ip VARCHAR(60) NULL,
  conteudo TEXT NULL,
  dtInclusao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE impressao_conferencia (
  idImpressaoConferencia INT AUTO_INCREMENT PRIMARY KEY,
  idQmc INT NOT NULL UNIQUE,
  dtInclusao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- last id given by getId() per table
CREATE TABLE sequencias (
  tabela VARCHAR(64) PRIMARY KEY,
  ultimo BIGINT NOT NULL
);

DELIMITER //
CREATE FUNCTION getId(nomeTabela VARCHAR(64)) RETURNS BIGINT
NOT DETERMINISTIC MODIFIES SQL DATA
BEGIN
  DECLARE novo BIGINT;
  INSERT INTO sequencias (tabela, ultimo) VALUES (nomeTabela, 1) ON DUPLICATE KEY UPDATE ultimo = ultimo + 1;
  SELECT ultimo INTO novo FROM sequencias WHERE tabela = nomeTabela;
  RETURN novo;
END//
DELIMITER ;

-- as the ERP does: a new sale becomes its mesa's open sale (the app reads qmc.idVenda)
CREATE TRIGGER vendas_qmc AFTER INSERT ON vendas FOR EACH ROW
  UPDATE qmc SET idVenda = NEW.idVenda WHERE idQmc = NEW.idQmc AND idVenda IS NULL;

-- demo data
INSERT INTO configuracoes (grupo, chave, valor) VALUES
  ('SCHF', 'VERSAOATUAL', '4.0.139'),
  ('SCHF', 'AGRUPARCONFERENCIA', '1'),
  ('SCHF', 'PLANOVENDASPADRAO', '1'),
  ('INFOGERAL', 'IDPRECOPADRAOVENDA', '1'),
  ('VENDAS', 'IDESTOQUEPADRAOVENDA', '1');

INSERT INTO pessoas VALUES (2, 'Demo Garçom', 5.00);
INSERT INTO acesso_operadores VALUES (1, 'demo', 0), (2, 'caixa', 0);
INSERT INTO setores_por_operador (idOperador, idPessoa, senhaMobile) VALUES (1, 2, 'demo');

INSERT INTO grupo_produtos VALUES
  (1, 'Bebidas', 'P', 'S', 'N', 0, 0, '', ''),
  (2, 'Lanches', 'P', 'S', 'S', 0, 1, 'COZINHA', '127.0.0.1'),
  (3, 'Pizzas', 'P', 'S', 'N', 0, 1, 'FORNO', '127.0.0.1');

INSERT INTO produtos (idProduto, idgrupoProduto, nome, descricao, un, tpManufatura, cstICMS, pICMS, valCompra, valAquisicao, custo, valVenda, tpOpcional) VALUES
  (1, 1, 'Coca-Cola', 'Lata 350 ml', 'UN', 'N', '00', 0, 2.50, 2.50, 2.50, 5.00, 'N'),
  (2, 2, 'X-Burguer', 'Pão, hambúrguer e queijo', 'UN', 'P', '00', 0, 0, 0, 7.00, 18.00, 'N'),
  (3, 2, 'X-Salada', 'Pão, hambúrguer, queijo, alface e tomate', 'UN', 'P', '00', 0, 0, 0, 8.00, 20.00, 'N'),
  (4, 2, 'Bacon', 'Adicional de bacon', 'UN', 'P', '00', 0, 0, 0, 1.00, 2.50, 'S'),
  (5, 3, 'Calabresa', 'Pizza de calabresa', 'UN', 'P', '00', 0, 0, 0, 15.00, 40.00, 'N'),
  (6, 3, 'Mussarela', 'Pizza de mussarela', 'UN', 'P', '00', 0, 0, 0, 13.00, 36.00, 'N'),
  (7, 3, 'Portuguesa', 'Pizza portuguesa', 'UN', 'P', '00', 0, 0, 0, 16.00, 44.00, 'N');
INSERT INTO produtos_estoque (idProduto, idEstoque, estoque) SELECT idProduto, 1, 100 FROM produtos;
INSERT INTO produtos_opcionais VALUES (2, 4);

INSERT INTO tamanho VALUES (1, 'Media', 6, 2), (2, 'Grande', 8, 2);
-- valor = price of one slice
INSERT INTO produtos_tamanho VALUES
  (5, 1, 6.00), (5, 2, 6.50),
  (6, 1, 5.50), (6, 2, 6.00),
  (7, 1, 6.50), (7, 2, 7.00);

INSERT INTO tabela_precos VALUES (1, 'A', 'Padrão', 'Tabela de preços padrão');
INSERT INTO precos VALUES (1, 1, 6.00, 1);

INSERT INTO produtos_imagem VALUES (1, 'iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGM4w8AAAAJoAM0l4pxuAAAAAElFTkSuQmCC');

-- mesas '1'..'10' are idQmc 21..30, conta '100' is idQmc 31
INSERT INTO qmc (idQmc, tipo, codMesaConta)
  SELECT seq + 20, 0, seq FROM seq_1_to_10 UNION ALL SELECT 31, 1, '100';

-- mesa '10' has a conferred sale (status 'V') with one item and 5.00 paid in advance
INSERT INTO vendas VALUES (1, NULL, 'Cliente da mesa 10', 2, 1, 'V', CURRENT_DATE, '12:00:00', CURRENT_DATE, '12:00:00', 30, 12.00);
INSERT INTO itens_vendas (idVenda, idItem, idProduto, idTabelaPreco, qtde, custoUn, valUn, vTotal, dtInclusao, nome, un, cstICMS, tipo, idEstoque, cancelado, vSubTotal, idVendedor, pComissaoVendedor)
  VALUES (1, 1, 1, 1, 2, 2.50, 6.00, 12.00, CURRENT_DATE, 'Coca-Cola', 'UN', '00', 'P', 1, 'N', 12.00, 2, 5.00);
INSERT INTO contas (tpOrigem, idOrigem, valor) VALUES ('VEN', 1, 5.00);
INSERT INTO sequencias VALUES ('vendas', 1), ('impressao_cozinhas', 0);

INSERT INTO mensagem_caixa (`status`, idCriador, idOperador, obs) VALUES ('A', 2, 1, 'Favor conferir o troco da mesa 10.');
